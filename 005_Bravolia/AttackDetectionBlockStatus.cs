/*
 * Blocking outcome for a detected attack, exchanged over WCF in the "wcf" namespace; the
 * Japanese-named members are aliases sharing the same values.
 */
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
	[DataContract(Namespace = "wcf", Name="AttackDetectionBlockStatus")]
	public enum AttackDetectionBlockStatus
	{					
		[EnumMember] Wait = 0,			
		[EnumMember] NotBlock = 1,			
		[EnumMember] Block = 2,			
		[EnumMember] BlockFailure = 3,		
		[EnumMember] Error = 9,

		// 攻撃検知ジョブが使う名前（EnumMember なし：シリアライズは変わらない）
		ブロック待ち = Wait,
		ブロック対象外 = NotBlock,
		ブロックする = Block,
		ブロック失敗 = BlockFailure,
		ブロック異常 = Error
	}
}
