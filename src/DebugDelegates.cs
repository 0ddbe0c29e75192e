namespace GarvoNo
{
    /// <summary>
    /// The debug trace callbacks that DebugTraceBase raises and forwards.
    /// </summary>
    public static class DebugDelegates
    {
        public delegate void DebugInfoDelegate(string message);

        public delegate void DebugWarningDelegate(string message);

        public delegate void DebugErrorDelegate(string message);
    }
}
