using System.Drawing;
using System.Windows.Forms;

namespace cyteRio
{
    /// <summary>
    /// Main window. textBox1 shows every message that reaches the bridge.
    /// </summary>
    public class Form1 : Form
    {
        public TextBox textBox1;

        public Form1()
        {
            textBox1 = new TextBox();
            textBox1.Multiline = true;
            textBox1.ScrollBars = ScrollBars.Vertical;
            textBox1.Dock = DockStyle.Fill;
            Controls.Add(textBox1);
            ClientSize = new Size(640, 400);
            Text = "caldeRa";
        }
    }
}
