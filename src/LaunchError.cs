/*
 * Declares a sealed exception whose only data is a message kept by the base Exception.
 */
using System;

namespace RivenLauncher
{
    internal sealed class LaunchError : Exception
    {
        /// <summary>
        /// Message returns this text unchanged.
        /// </summary>
        public LaunchError(string message) : base(message) { }
    }
}
