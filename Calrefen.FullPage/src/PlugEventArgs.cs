/*
 * Event arguments carrying one PlugState value, fixed at construction and exposed as State.
 */
using System;

namespace Calrefen.FullPage
{
    public class PlugEventArgs : EventArgs
    {
        public PlugEventArgs(PlugState state)
        {
            State = state;
        }

        public PlugState State { get; private set; }
    }
}
