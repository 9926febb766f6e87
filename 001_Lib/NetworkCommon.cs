using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Management;
using System.Runtime.InteropServices;

namespace Common {
  // 共有フォルダへのアクセス権を操作するのに必要です
  public enum SIDType {
    /// <summary>
    /// Numbering starts at 1 and rises by one, from User=1 to Unknown=8.
    /// </summary>
    User = 1,
    Group,
    Domain,
    Alias,
    WellKnownGroup,
    DeletedAccount,
    Invalid,
    Unknown
  }

  /// <summary>
  /// Combined values share bits with the single flags. For example, FILE_ALL_ACCESS 2032127 =
  /// STANDARD_RIGHTS_ALL 2031616 | 511, which is all nine low bits.
  /// </summary>
  [Flags]
  [ComVisible( true )]
  [Serializable]
  public enum DesiredAccess : uint {
    FILE_READ_DATA        = 1,      // Directory: List items in directory.
    FILE_WRITE_DATA       = 2,      // Directory: Create file.
    FILE_APPEND_DATA      = 4,      // Directory: Create folder.
    FILE_READ_EA          = 8,
    FILE_WRITE_EA         = 16,
    FILE_EXECUTE          = 32,     // Directory: Traverse directory.
    DIR_DELETE_CHILD      = 64,     // Directory: Delete subdirectory and files (not a documented value, yet gcacls uses it).
    FILE_READ_ATTRIBUTES  = 128,    // Directory: Indirect value 'list folder', required for listing files.
    FILE_WRITE_ATTRIBUTES = 256,    // Directory: Write properties.

    /// <summary>
    /// 1179785 = SYNCHRONIZE 1048576 + READ_CONTROL 131072 + FILE_READ_DATA 1 + FILE_READ_EA 8 +
    /// FILE_READ_ATTRIBUTES 128.
    /// </summary>
    FILE_GENERIC_READ     = 1179785,
    FILE_GENERIC_WRITE    = 1179926,
    FILE_GENERIC_EXECUTE  = 1179808,
    FILE_ALL_ACCESS       = 2032127,

    DELETE                = 65536,
    READ_CONTROL          = 131072,
    WRITE_DAC             = 262144,
    WRITE_OWNER           = 524288,
    SYNCHRONIZE           = 1048576,

    /// <summary>
    /// These three equal READ_CONTROL, so Enum.ToString on that value may print any of these names.
    /// </summary>
    STANDARD_RIGHTS_READ     = 131072,
    STANDARD_RIGHTS_WRITE    = 131072,
    STANDARD_RIGHTS_EXECUTE  = 131072,
    STANDARD_RIGHTS_REQUIRED = 983040,
    STANDARD_RIGHTS_ALL      = 2031616,
    ACCESS_SYSTEM_SECURITY   = 16777216,
    MAXIMUM_ALLOWED          = 33554432,

    GENERIC_ALL     = 268435456,
    /// <summary>
    /// 2147483648 does not fit in int, which is why this enum is backed by uint.
    /// </summary>
    GENERIC_READ    = 2147483648,
    GENERIC_WRITE   = 1073741824,
    GENERIC_EXECUTE = 0x20000000,
  }

  // SAM のユーザーフラグです。
  // System.DirectoryServices.AccountManagement.UserPrincipal の Flags プロパティにマッピングされるべきかもしれません。
  // ref. http://msdn.microsoft.com/ja-jp/library/aa746273(v=vs.85).aspx
  [Flags]
  public enum UserFlag {
    ADS_UF_SCRIPT                           = 0x00000001, // スクリプト ログインが実行された
    ADS_UF_ACCOUNTDISABLE                   = 0x00000002, // 無効なアカウント
    ADS_UF_HOMEDIR_REQUIRED                 = 0x00000008, // ユーザー アカウントにホーム ディレクトリが必要
    ADS_UF_LOCKOUT                          = 0x00000010, // ロック アウトされたアカウント
    ADS_UF_PASSWD_NOTREQD                   = 0x00000020, // 作成時のユーザー アカウントには、パス ワードが不要である
    ADS_UF_PASSWD_CANT_CHANGE               = 0x00000040, // ユーザーがパスワードを変更できない
    ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED  = 0x00000080, // ユーザー アカウントに、暗号化されたテキストのパス ワードを使用して ...
    ADS_UF_TEMP_DUPLICATE_ACCOUNT           = 0x00000100, // ローカルユーザーアカウントです
    ADS_UF_NORMAL_ACCOUNT                   = 0x00000200, // このファイルはユーザー アカウントを高く評価する
    ADS_UF_INTERDOMAIN_TRUST_ACCOUNT        = 0x00000800, // これは、信頼されているドメインに関する情報を含む永続的なアカウント
    ADS_UF_WORKSTATION_TRUST_ACCOUNT        = 0x00001000, // これは、Windows NT/2000/XP/2003 コンピューターのコンピューター アカウント
    ADS_UF_SERVER_TRUST_ACCOUNT             = 0x00002000, // このファイルは、Windows NT/2000 サーバーのコンピューター アカウント
    ADS_UF_DONT_EXPIRE_PASSWD               = 0x00010000, // パス ワードの永続的なオブジェクトの有効期限は終わっていません。
    ADS_UF_MNS_LOGON_ACCOUNT                = 0x00020000, // これは MNS ログオン アカウント です。 
    ADS_UF_SMARTCARD_REQUIRED               = 0x00040000, // ユーザーに対してスマート カード ログオンのみにが必要です。
    ADS_UF_TRUSTED_FOR_DELEGATION           = 0x00080000, // このオブジェクトがユーザーの資格情報の委任に信頼される事前設定できます。
    ADS_UF_NOT_DELEGATED                    = 0x00100000, // ユーザーの資格情報の委任を信頼されていないこのオブジェクトを設定することがセキュリティ上重要な場合、事前設定できます。これが設定されていない場合、Kerberos リレーの転送を許可されている機密はコンピューターのアカウントおよびユーザーにデリゲートすることが可能です。このフラグを使用するには、フラグ UF_TRUSTED_FOR_DELEGATION も設定されている必要があります。
    ADS_UF_PASSWORD_EXPIRED                 = 0x00800000, // ドメイン コントローラーではない、パスワードの有効期限が切れています
    /// <summary>
    /// 0x00010040 = ADS_UF_DONT_EXPIRE_PASSWD | ADS_UF_PASSWD_CANT_CHANGE.
    /// </summary>
    USER_FLAG_DEFAULT                       = 0x00010040
  };

  [Flags]
  public enum GroupType : uint {
    // ref. http://msdn.microsoft.com/ja-jp/library/cc223119.aspx
    ADS_GROUP_TYPE_BUILTIN_LOCAL_GROUP =         0x00000001,
    ADS_GROUP_TYPE_GLOBAL_GROUP =                0x00000002,
    ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP =          0x00000004,
    ADS_GROUP_TYPE_UNIVERSAL_GROUP =             0x00000008,
    /// <summary>
    /// This high bit needs the uint base type. For example, GlobalSecurity = 0x80000002.
    /// </summary>
    ADS_GROUP_TYPE_SECURITY_ENABLED =      0x80000000,

    LocalDistribution =      ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP,
    LocalSecurity =          ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP | ADS_GROUP_TYPE_SECURITY_ENABLED,
    GlobalDistribution =  ADS_GROUP_TYPE_GLOBAL_GROUP,
    GlobalSecurity =      ADS_GROUP_TYPE_GLOBAL_GROUP       | ADS_GROUP_TYPE_SECURITY_ENABLED,
    UniversalDIstribution =    ADS_GROUP_TYPE_UNIVERSAL_GROUP,
    UniversalSecurity =     ADS_GROUP_TYPE_UNIVERSAL_GROUP    | ADS_GROUP_TYPE_SECURITY_ENABLED,
  }
}
