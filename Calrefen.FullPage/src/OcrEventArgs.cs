/*
 * Event arguments carrying one string, fixed at construction and exposed as Data.
 */
using System;

namespace Calrefen.FullPage
{
    public class OcrEventArgs : EventArgs
    {
        public OcrEventArgs( string data)
        {
            Data = data;
        }

        public string Data { get; private set; }
    }
}
