/*
 * Exceptions for license checks. Each is [Serializable] with a protected (SerializationInfo,
 * StreamingContext) constructor, which is what lets it be rebuilt on the receiving side when it
 * crosses Remoting. NoLicenseException derives from InvalidLicenseException, so a handler for the
 * latter also catches a missing license.
 */
using System;
using System.Runtime.Serialization;

namespace Common.license
{
    /// <summary>ライセンスが無効（エージェントからRemoting越しに渡る）</summary>
    [Serializable]
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException() : base("ライセンスが無効です") { }
        public InvalidLicenseException(string message) : base(message) { }
        /// <summary>
        /// Called by the serializer during deserialization; without it the exception cannot be
        /// rebuilt on the receiving side.
        /// </summary>
        protected InvalidLicenseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>ライセンスが読み込まれていない</summary>
    [Serializable]
    public class NoLicenseException : InvalidLicenseException
    {
        /// <summary>
        /// The message is fixed, so callers cannot change it.
        /// </summary>
        public NoLicenseException() : base("ライセンスがありません") { }
        protected NoLicenseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>ライセンス管理の初期化に失敗した</summary>
    [Serializable]
    public class InitializeLicenseException : Exception
    {
        /// <summary>
        /// The inner exception keeps the original cause of the failed initialization.
        /// </summary>
        public InitializeLicenseException(string message, Exception inner) : base(message, inner) { }
        protected InitializeLicenseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>ライセンスにそのプロパティがない</summary>
    [Serializable]
    public class UnsupportedPropertyException : Exception
    {
        public UnsupportedPropertyException() : base("サポートされていないプロパティです") { }
        public UnsupportedPropertyException(string message) : base(message) { }
        protected UnsupportedPropertyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>ライセンスデータの形式が不正</summary>
    [Serializable]
    public class IllegalDataFormatException : Exception
    {
        /// <summary>
        /// Pairs a message with the exception raised while reading the data.
        /// </summary>
        public IllegalDataFormatException(string message, Exception inner) : base(message, inner) { }
        protected IllegalDataFormatException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
