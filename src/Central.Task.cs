/*
 * Inserts one CentralTask row per call on the caller's connection and transaction, so the task row
 * commits or rolls back with the caller's bill work; the server's clock sets CreateTime.
 */
using System.Data;
using System.Data.Common;

using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Central
{
    /// <summary>The queue of tasks that sync bills to headquarters.</summary>
    public static class Task
    {
        public enum TaskType
        {
            单据创建报告
        }

        /// <summary>Queues a task row inside the caller's transaction.</summary>
        public static void AddTask(Database db, DbConnection conn, DbTransaction tran, string taskName, string billID, TaskType taskType)
        {
            using (DbCommand command = db.GetSqlStringCommand("INSERT INTO CentralTask (TaskName, BillID, TaskType, CreateTime) VALUES (@TaskName, @BillID, @TaskType, GETDATE())"))
            {
                command.Connection = conn;
                command.Transaction = tran;
                db.AddInParameter(command, "TaskName", DbType.AnsiString, taskName);
                db.AddInParameter(command, "BillID", DbType.AnsiString, billID);
                // ToString stores the enum member's name, so renaming a member changes the stored
                // TaskType text.
                db.AddInParameter(command, "TaskType", DbType.AnsiString, taskType.ToString());
                command.ExecuteNonQuery();
            }
        }
    }
}
