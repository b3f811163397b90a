/*
 * Exception that carries only a message and adds nothing to the base class.
 */
using System;

namespace Launcher.assets
{
    class HashMismatchException : Exception
    {
        public HashMismatchException(string message) : base(message) { }
    }
}
