/*
 * Carries the list of built page visuals that a DeclarationCreated event hands to its handlers.
 */
using System;
using System.Collections.Generic;

namespace ZendaRen.SpravkaBK.Reporting
{
    public class DeclarationCreatedEventArgs : EventArgs
    {
        public List<PageVisual> Pages { get; private set; }

        public DeclarationCreatedEventArgs(List<PageVisual> pages)
        {
            Pages = pages;
        }
    }
}
