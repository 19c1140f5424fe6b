/*
 * Sends trace text to Debug.WriteLine, which has effect only in DEBUG builds.
 */
using System;
using System.Diagnostics;

namespace Zalnenor
{
    internal static class Tracer
    {
        internal static void Trace(String format, params Object[] args)
        {
            Debug.WriteLine(format, args);
        }

        /// <summary>
        /// Text is written as is, so braces in interpolated messages are not parsed as format
        /// items.
        /// </summary>
        internal static void Trace(String message)
        {
            Debug.WriteLine(message);
        }
    }
}
