/*
 * Exception type for a database version that cannot be handled.
 */
using System;
using System.Runtime.Serialization;

namespace ClientPlugins.Timelines.CyveTorDatabase
{
    [Serializable]
    public class InvalidDatabaseVersionException : Exception
    {
        public InvalidDatabaseVersionException()
        {
        }

        public InvalidDatabaseVersionException(string message) : base(message)
        {
        }

        public InvalidDatabaseVersionException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// This serialization constructor lets the exception be reconstructed from serialized data,
        /// matching the Serializable attribute.
        /// </summary>
        protected InvalidDatabaseVersionException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
