/*
 * Checks that Camera keeps properties as strings: getCSharpProperty and GetProperties return what
 * setProperty stored, and an unset tag gives null.
 */
using Xunit;

namespace dramevan
{
    public class CameraTests
    {
        //------------
        [Fact]
        public void PropertiesAreStringsAndUnknownTagIsNull()
        {
            Camera camera = new Camera();
            camera.setProperty( "SampleRate", "8000" );

            Assert.Equal( "8000", camera.getCSharpProperty( "SampleRate" ) );
            Assert.Null( camera.getCSharpProperty( "Channels" ) );
            Assert.Equal( "8000", camera.GetProperties()["SampleRate"] );
        }
    }
}
