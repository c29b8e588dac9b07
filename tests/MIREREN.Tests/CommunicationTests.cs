/*
 * Checks three things about clsCommunication: settings written by one instance are seen by the
 * next, serial mode caps the timeout at one and cannot open without a port, and ports are listed
 * by their numbers.
 */
using System.IO.Ports;
using System.Linq;
using MIREREN;
using Xunit;

namespace MIREREN.Tests
{
    public class CommunicationTests
    {
        [Fact]
        public void SettingsAreKeptInTheRegistryAcrossInstances()
        {
            // Only the setters matter here; the instance itself is dropped at once.
            new clsCommunication { IPAddress = "127.0.0.1", IPPort = 4321, PortNumber = 3, BaundRate = 9600 };

            clsCommunication com = new clsCommunication();

            Assert.Equal(new object[] { "127.0.0.1", 4321, 3, 9600 }, new object[] { com.IPAddress, com.IPPort, com.PortNumber, com.BaundRate });
        }

        [Fact]
        public void SerialConnectionTimesOutAfterOneAndCannotOpenWithoutAPort()
        {
            clsCommunication com = new clsCommunication { ConnType = 0, TimeOut = 30 };

            // The 30 reads back as 1 while ConnType is 0.
            Assert.Equal(1, com.TimeOut);
            Assert.False(com.open());
        }

        [Fact]
        public void PortsAreGivenByTheirNumbers()
        {
            // The expected list keeps only the digits of each name, and long.Parse drops leading
            // zeros, so "COM03" becomes "3".
            string[] expected = SerialPort.GetPortNames().Select(name => new string(name.Where(char.IsDigit).ToArray())).Select(digits => long.Parse(digits).ToString()).ToArray();

            Assert.Equal(expected, new clsCommunication().getPorts());
        }
    }
}
