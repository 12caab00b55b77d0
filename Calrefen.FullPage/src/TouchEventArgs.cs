/*
 * Event arguments carrying a Pair<double> position, fixed at construction and exposed as Position.
 */
using System;

namespace Calrefen.FullPage
{
    public class TouchEventArgs : EventArgs
    {
        public TouchEventArgs(Pair<double> position)
        {
            Position = position;
        }

        public Pair<double> Position { get; private set; }
    }
}
