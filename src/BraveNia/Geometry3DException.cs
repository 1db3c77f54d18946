using System;

namespace BraveNia
{
    /// <summary>
    /// Thrown when a geometric computation cannot be done, such as the inverse of a singular
    /// matrix.
    /// </summary>
    [Serializable()]
    public class Geometry3DException : Exception
    {
        public Geometry3DException(string Message) : base(Message)
        {
        }
    }
}
