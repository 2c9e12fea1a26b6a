/*
 * An exception type that carries only a message and adds no data beyond the base Exception.
 */
using System;

namespace SarSetup
{
    internal sealed class SarConfigException : Exception
    {
        public SarConfigException(string message) : base(message)
        {
        }
    }
}
