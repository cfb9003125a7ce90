// Stand-in for Unity's UnityException (thrown by engine calls used wrongly).
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
