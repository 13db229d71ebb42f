using System;
using System.Windows.Forms;

namespace CyveRel
{
    /// <summary>
    /// The start: the viewer, or the command-line converter.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// No argument shows the sample drawing, a path opens that drawing, and
        /// "convert in.dxf out.json [original]" writes the v2 JSON.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "convert")
            {
                if (args.Length < 3)
                {
                    Console.Error.WriteLine("用法：CyveRel convert <输入.dxf> <输出.json> [<原始路径>]");
                    return 1;
                }
                string[] rest = new string[args.Length - 1];
                Array.Copy(args, 1, rest, 0, rest.Length);
                return ConvertV2.Sub(rest);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            CadDocument document;
            try
            {
                document = args.Length > 0 ? CadDocument.Load(args[0]) : CadDocument.CreateSample();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                MessageBox.Show(ex.Message, UiText.MainFormTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            Viewport viewport = new Viewport { Document = document };
            Application.Run(new MainForm(viewport, viewport.Prepared));
            return 0;
        }
    }
}
