using System.Collections.Generic;
using System.Printing;
using System.Windows;

namespace ZendaRen.SpravkaBK.Reporting
{
    /// <summary>
    /// Checks before printing that there are pages and that the printer is set to A4 paper.
    /// </summary>
    public static class CheckBeforePrint
    {
        /// <summary>
        /// Tells the user what is wrong and answers false; a ticket with no PageMediaSize throws
        /// NullReferenceException.
        /// </summary>
        public static bool Run(List<PageVisual> pages, PrintQueue printQueue, PrintTicket ticket)
        {
            if (pages.Count == 0)
            {
                MessageBox.Show("Нет страниц для печати.");
                return false;
            }

            if (ticket.PageMediaSize.PageMediaSizeName != PageMediaSizeName.ISOA4)
            {
                MessageBox.Show(string.Format("Принтер {0} не настроен на бумагу формата A4.", printQueue.FullName));
                return false;
            }

            return true;
        }
    }
}
