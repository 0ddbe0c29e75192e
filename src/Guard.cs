/*
 * Checks a condition and, when it is false, reports the message through the given error delegate
 * and then throws a plain Exception carrying it.
 */
using System;

namespace GarvoNo
{
    internal static class Guard
    {
        public static void Validate(bool condition, string errorMessage, DebugDelegates.DebugErrorDelegate debugErrorDelegate)
        {
            if (!condition)
            {
                debugErrorDelegate(string.Format("Validation failed ({0})", errorMessage));
                throw new Exception(errorMessage);
            }
        }
    }
}
