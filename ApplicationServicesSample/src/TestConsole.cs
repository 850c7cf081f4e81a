using System;

namespace ApplicationServices.Sample {
    /// <summary>
    /// This class is used to test custom configured component outside Host process.
    /// </summary>
    class TestConsole {
        static void Main(string[] args) {
            // Disposing the component also disposes its open connection.
            using (MyComponent component=new MyComponent()) {
                try {
                    component.DoPrepare();
                    component.DoJob();
                    component.Complete();
                }
                catch (Exception) {
                    // Any failure votes to abort, rolling back the deletion.
                    component.Abort();
                }
            }
        }
    }
}
