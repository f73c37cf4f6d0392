/*
 * Defines an empty window whose only setting is the text in its title bar.
 */
using System.Windows.Forms;

namespace GoogleAgendaInterface
{
    /* ******************************
     * Interface.cs
     * Fenetre affichée par Agenda.Browser()
     * ******************************/
    public class Interface : Form
    {
        public Interface()
        {
            Text = "Google Agenda Interface";
        }
    }
}
