/*
 * Declares AccountData, a plain record of an account's name, SID string, domain and SID type, plus
 * a family of exception types for domain connection failures and for missing, duplicate or invalid
 * groups and members. Each exception only forwards its message and optional inner exception to
 * Exception.
 */
using System;
using System.DirectoryServices.AccountManagement;

namespace Common
{
    public struct AccountData
    {
        public string Name;
        public string SID;
        public string Domain;
        public SIDType Type;

        public override string ToString()
        {
            // Null string fields print as empty text, and Type prints as its enum name.
            return string.Format("Name={0}, SID={1}, Domain={2}, Type={3}", Name, SID, Domain, Type);
        }
    }

    /// <summary>
    /// Thrown by the account controller's domain context helper when the domain server cannot be
    /// reached.
    /// </summary>
    public class DomainConnectionException: Exception
    {
        public DomainConnectionException(string message, Exception exception)
            : base(message, exception)
        {
        }
    }
    public class GroupNotFoundException : Exception
    {
        public GroupNotFoundException(string message): base(message) { }
        public GroupNotFoundException(string message, Exception exception): base(message, exception) { }
    }

    public class MemberAlreadyExistException : Exception
    {
        public MemberAlreadyExistException(string message, Exception exception): base(message, exception) { }
    }

    public class MemberNotFoundException : Exception
    {
        public MemberNotFoundException(string message, Exception exception) : base(message, exception) { }
    }

    public class InvalidGroupInfoException : Exception
    {
        public InvalidGroupInfoException(string message) : base(message) { }
        public InvalidGroupInfoException(string message, Exception exception) : base(message, exception) { }
    }

    public class InvalidMemberInfoException : Exception
    {
        public InvalidMemberInfoException(string message) : base(message) { }
        public InvalidMemberInfoException(string message, Exception exception) : base(message, exception) { }
    }
}
