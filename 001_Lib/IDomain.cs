/*
 * Declares domain connection types and the credentials contract for reaching a domain controller.
 */
namespace Common {

  public enum CONNECTION_TYPE {
    GLOBAL = 0,
    LOCAL = 1,
    MIXED = 2,
  }

  // ドメインコントローラへの接続情報
  public interface IDomainSetting {
    // ログインドメインならばtrue
    bool IsLoginDomain { get; set; }

    // ユーザ名。設定しない場合はコンストラクタで指定したユーザになります
    string UserName { get; set; }

    // パスワード　
    string UserPass { get; set; }
  }
}
