/*
 * Opens a SQL Server connection in DoPrepare, which must come before DoJob; DoJob counts, deletes
 * and recounts order-detail rows, then throws, so the caller's Abort or Complete vote decides
 * whether the required transaction rolls back or commits.
 */
using System;
using System.Data.SqlClient;

namespace ApplicationServices.Sample {
    [Transaction(TransactionOption.Required)]
    public class MyComponent : ApplicationComponent {
        private SqlConnection _connection;

        protected override void Dispose(bool disposing) {
            // The null check and reset let Dispose run more than once without disposing the
            // connection twice.
            if (_connection!=null) {
                _connection.Dispose();
                _connection=null;
            }
            base.Dispose(disposing);
        }

        public void DoPrepare() {
            _connection=new SqlConnection("integrated security=SSPI;data source=\"(local)\";initial catalog=Northwind");
            _connection.Open();
        }

        public void DoJob() {
            Console.WriteLine("Customers Count: {0}",
                new SqlCommand("SELECT COUNT(*) FROM [Order Details]", _connection).ExecuteScalar());
            new SqlCommand("DELETE [Order Details]", _connection).ExecuteNonQuery();
            Console.WriteLine("Customers Count: {0}",
                new SqlCommand("SELECT COUNT(*) FROM [Order Details]", _connection).ExecuteScalar());
            throw new InvalidOperationException();
        }

        public void Abort() {
            // Votes to abort the transaction, so the delete in DoJob is rolled back.
            ContextUtil.SetAbort();
        }

        public void Complete() {
            ContextUtil.SetComplete();
        }
    }
}
