/*
 * Runs Main three ways. Two files recorded for one second each at 8000 Hz must exit 0 and leave a
 * WAV and an MP3 for each. A bad SampleRate must exit 1. A lone seconds argument must exit
 * non-zero.
 */
using System;
using System.IO;
using Xunit;

namespace dramevan
{
    public class ProgramTests
    {
        //------------
        [Fact]
        public void RecordsAndConvertsEachFileOrExitsNonZero()
        {
            string folder = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );

            Assert.Equal( 0, Program.Main( new string[] { "1", Path.Combine( folder, "a.dramevan" ), Path.Combine( folder, "b.dramevan" ), "SampleRate=8000" } ) );
            foreach (string name in new string[] { "a.wav", "a.mp3", "b.wav", "b.mp3" })
                Assert.True( File.Exists( Path.Combine( folder, name ) ), name );

            Assert.Equal( 1, Program.Main( new string[] { "1", Path.Combine( folder, "c.dramevan" ), "SampleRate=abc" } ) );
            Assert.NotEqual( 0, Program.Main( new string[] { "1" } ) );
        }
    }
}
