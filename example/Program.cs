using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendaRen.SpravkaBK.Reporting;

namespace Example
{
    /// <summary>
    /// Shows the first statement of the package file named by the first argument; PageDown and
    /// PageUp turn its pages.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var application = new Application();
            var control = new DeclarationControl();
            control.LoadFromXml(File.ReadAllText(args[0]));
            control.SelectedDeclarationIndex = 0;

            var window = new Window { Title = "Справки", Content = new ScrollViewer { Content = control } };
            // Preview, because the ScrollViewer takes PageDown and PageUp for itself.
            window.PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == Key.PageDown && control.CurrentPageNumber < control.PagesCount)
                    control.CurrentPageNumber++;
                else if (e.Key == Key.PageUp && control.CurrentPageNumber > 1)
                    control.CurrentPageNumber--;
            };
            application.Run(window);
        }
    }
}
