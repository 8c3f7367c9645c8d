/*
 * Exception carrying only a message, which it hands unchanged to Exception.
 */
using System;

namespace TELTATRO.LicensingKeyKit
{
    public class LicensingKeyException : Exception
    {
        public LicensingKeyException(string msg)
            : base(msg)
        {
        }
    }
}
