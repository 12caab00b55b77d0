/*
 * Two EventArgs subclasses, each wrapping the byte array given to its constructor and exposing it
 * through a Data property settable only inside.
 */
using System;
using System.Drawing.Imaging;

namespace Calrefen.FullPage
{
    public class BarcodeEventArgs : EventArgs
    {
        public BarcodeEventArgs(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// The array reference is stored as given, including null.
        /// </summary>
        public byte[] Data { get; private set; }

    }

    public class MsrEventArgs : EventArgs
    {
        public MsrEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }

    }
}
