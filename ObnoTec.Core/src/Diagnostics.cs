/*
 * Assembly-level attributes that carry a service name and description, plus an exception type that
 * marks an error as not to be logged; the exception adds nothing beyond the base Exception
 * constructors.
 */
using System;
using System.Diagnostics.Contracts;
using System.Reflection;

namespace ObnoTec
{
    [AttributeUsage(AttributeTargets.Assembly)]
	public class AssemblyServiceNameAttribute : Attribute
    {
        public String Name { get; private set; }
        public AssemblyServiceNameAttribute(String name)
        {
            // This Code Contracts precondition requires a name that is not null, empty or
            // whitespace; the description constructor has no such check.
            Contract.Requires(!String.IsNullOrWhiteSpace(name));

            Name = name;
        }
     }
    [AttributeUsage(AttributeTargets.Assembly)]
     public class AssemblyServiceDescriptionAttribute : Attribute
     {
        public string Description { get; private set; }
        public AssemblyServiceDescriptionAttribute(string description)
        {
            Description = description;
        }
    }

    public class DoNotLogException : Exception
    {
        public DoNotLogException() { } 
        public DoNotLogException(string message) : base(message) { }
        public DoNotLogException(string message, Exception innnerException) : base(message, innnerException) { }
    }

}
