/*
 * Checks the AutoComplete hand-off: Wait takes the slot, Attach shares it, and only the last
 * holder's Dispose calls back, once, with its Result, then frees the slot.
 */
using System.Threading;
using Xunit;

namespace dramevan
{
    public class AutoCompleteTests
    {
        //------------
        [Fact]
        public void LastHolderCompletesOnceAndFreesTheSlot()
        {
            Semaphore slot = new Semaphore( 1, 1 );
            int calls = 0;
            bool fReported = false;
            AutoComplete<bool> first = AutoComplete<bool>.Wait( slot, ( fSuccess, result ) => { calls++; fReported = fSuccess && result; } );
            AutoComplete<bool> last = AutoComplete<bool>.Attach( first );

            first.Detach();
            first.Dispose();
            Assert.Equal( 0, calls );
            Assert.False( slot.WaitOne( 0 ) );

            last.Result = true;
            last.Dispose();
            // A second Dispose must neither call back again nor release the slot again.
            last.Dispose();
            Assert.Equal( 1, calls );
            Assert.True( fReported );
            Assert.True( slot.WaitOne( 0 ) );
        }
    }
}
