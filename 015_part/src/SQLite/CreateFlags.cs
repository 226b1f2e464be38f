using System;

namespace SQLite
{
	/// <summary>
	/// 数据库设置参数
	/// </summary>
	[Flags]
	public enum CreateFlags
	{
		/// <summary>
		/// No implicit index or key is created.
		/// </summary>
		None = 0,
		/// <summary>
		/// Create a primary key index for a property called 'Id' (case-insensitive).
		/// This avoids the need for the [PrimaryKey] attribute.
		/// </summary>
		ImplicitPK = 0x00000001,
		/// <summary>
		/// Create an index for a property called 'Name' with a unique constraint (case-insensitive).
		/// This avoids the need for the [Unique] attribute.
		/// </summary>
		ImplicitIndex = 0x00000002,

		/// <summary>
		/// すべての暗黙的なインデックス、ストレージを作成する
		/// </summary>
		AllImplicit = 0x00000003,

		/// <summary>
		/// 5.6.8 - 5.7.0 以降で動作する設定らしい
		/// AutoIncrement PrimaryKeys
		/// </summary>
		AutoIncPK = 0x00000004,
	}
}
