// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is discarded and there is no Mode property, unlike Revit's attribute, which
        /// keeps the mode for the host to read.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }

    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    /// <summary>Thrown when the user cancels a pick (Esc).</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
        public OperationCanceledException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}
