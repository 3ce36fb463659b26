/*
 * Keeps the accounts table name and its column names as string constants in one place.
 */
namespace Norvinix
{
	internal static class AccountsTable
	{
		public const string TABLE_NAME = "Accounts";
		public const string ID = "id";
		public const string AccountUid = "accountUid";
		public const string AccountName = "accountName";
		public const string CanGetSections = "canGetSections"; // Server sections UI
		/// <summary>
		/// The constant name differs from the column string it holds.
		/// </summary>
		public const string FolderName = "accountFolder";
		public const string LastAuditEventUID = "lastAuditEventUid";
	}
}
