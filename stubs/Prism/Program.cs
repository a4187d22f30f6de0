// Stand-in for the Prism app, which is not in this repository: an empty window titled Prism.
using System;
using System.Windows.Forms;

static class Prism
{
    [STAThread]
    static void Main() { Application.Run(new Form { Text = "Prism" }); }
}
