/*
 * Carries an array of attack detection rows together with total_count; both are required when
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
    /// <summary>
    /// アタック検知一覧のDTO
    /// </summary>
    [DataContract]
    [Serializable]
    public class AttackDetectionList
    {
        [DataMember(IsRequired = true)]
        public AttackDetectionBean[] list;
        [DataMember(IsRequired = true)]
        public int total_count;
    }
}
