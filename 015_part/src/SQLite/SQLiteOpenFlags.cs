using System;

namespace SQLite
{
	/// <summary>
	/// データベースファイル設定
	/// </summary>
	[Flags]
	public enum SQLiteOpenFlags
	{
		/// <summary>
		/// 読取専用：指定したデータベースを読み込み専用として開く。
		/// </summary>
		ReadOnly = 0x00000001,

		/// <summary>
		/// 読み書き：<see href="ReadOnly"/> を参照
		/// </summary>
		ReadWrite = 0x00000002,

		/// <summary>
		/// 新規作成：指定したデータ ベースが存在しない場合に
		/// 読み取り/書き込みモードで新しいデータベースを作成する機能
		/// </summary>
		Create = 0x00000004,

		/// <summary>
		/// 排他ロック無効：このオプションを使用するための ハードルーをセットする
		/// マルチスレッド非対応デバイス端末アプリケーションで使用する
		/// 異なるスレッド間でSQLiteの接続を共有しない場合に使用
		/// スレッドセーフティは無効ということ
		/// </summary>
		NoMutex = 0x00008000,

		/// <summary>
		/// Serialized mode: the connection is shared across threads behind a mutex, the opposite of
		/// NoMutex.
		/// </summary>
		FullMutex = 0x00010000,

		SharedCache = 0x00020000,

		/// <summary>
		/// SharedCache and PrivateCache are alternatives; set at most one.
		/// </summary>
		PrivateCache = 0x00040000,

		ProtectionComplete = 0x00100000,

		ProtectionCompleteUnlessOpen = 0x00200000,

		/// <summary>
		/// Equals ProtectionComplete | ProtectionCompleteUnlessOpen numerically, so these
		/// protection values are exclusive codes, not flags to OR together.
		/// </summary>
		ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,

		ProtectionNone = 0x00400000
	}
}
