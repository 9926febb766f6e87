/*
 * Turns one specific database failure into a distinct exception. IsNeedGarbage inspects a
 * FailDBControleException, and when it is a system error whose inner message reports both a
 * pgroonga create failure and a CreateFile syscall error, it throws PGROONGAException wrapping it.
 * In any other case it returns, and the caller keeps handling the original exception.
 */
using Common;
using System;

namespace Bravolia.Audit.DB
{
    public class PGROONGAException : Exception
    {
        /// <summary>
        /// Private, so instances are only created inside IsNeedGarbage.
        /// </summary>
        private PGROONGAException(String message, Exception e) : base(message, e) { }

        public static void IsNeedGarbage(FailDBControleException e)
        {
            if (e.ErrorCode.Equals(FailDBControleException.SYSTEM_ERROR)
                && e.InnerException.Message.IndexOf("pgroonga: failed to create") >= 0
                && e.InnerException.Message.IndexOf("syscall error 'CreateFile'") >= 0
                )
            {
                throw new PGROONGAException("不要ファイルを削除する必要が有ります", e);
            }
        }
    }
}
