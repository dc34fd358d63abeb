/*
 * Marks an error that ends the backup; Backup's handlers rethrow it without reporting it again.
 */
using System;

namespace LanlaNia.BackupRestore
{
[Serializable]
public class BackupException : Exception
{
	/// <summary>
	/// Reuses the inner exception's message, so e must not be null.
	/// </summary>
	public BackupException( Exception e ) : base( e.Message, e ) { }
}

}
