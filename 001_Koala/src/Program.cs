/*
 * Starts an Eto application on the detected platform with MainForm as its window.
 */
using System;
using Eto.Forms;

namespace Koala
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            new Application(Eto.Platform.Detect).Run(new MainForm());
        }
    }
}
