/*
 * Checks the text wire format of a message. A message built from a sender peer, a URI, a body and
 * a destination must come back unchanged from AsBytes/FromBytes and from AsString/FromString,
 * apart from the serial-number case. Broken header blocks must throw. Numeric headers that don't
 * parse keep their defaults. Non-ASCII text and bytes above 127 must survive the round trip.
 */
using System;
using System.Text;
using EltaTo.SNEBS;
using EltaTo.SNEBS.DNS;
using Xunit;

namespace EltaTo.SNEBS.Tests
{
    public class MessageTests
    {
        private static SNEBSMessage NewMessage(string body, string destination = "")
        {
            var from = new SNEBSPeer("sw1", "hw1", "Class", "Svc", 8080, "", "/about", "Nice", 2, new DateTime(2012, 8, 15, 0, 5, 31, 364));
            from.MsgSeqNo = 66;
            return new SNEBSMessage("Stats", from, body, destination);
        }

        [Fact]
        public void RoundTripsThroughBytesAndString()
        {
            var message = NewMessage("body text", "SW2");

            var copy = SNEBSMessage.FromBytes(message.AsBytes());
            Assert.Equal("Stats", copy.URI);
            // The software serial number comes back upper-cased ("sw1" becomes "SW1"), while the
            // hardware serial keeps its case.
            Assert.Equal("SW1", copy.From.SwSerialNo);
            Assert.Equal("hw1", copy.From.HwSerialNo);
            Assert.Equal("Class", copy.From.SvcClass);
            Assert.Equal("Svc", copy.From.SvcID);
            Assert.Equal(8080, copy.From.SvcPort);
            Assert.Equal("/about", copy.From.AboutPath);
            Assert.Equal("Nice", copy.From.NiceName);
            Assert.Equal(2, copy.From.Distance);
            Assert.Equal(66, copy.From.MsgSeqNo);
            Assert.Equal(message.From.RunningSince, copy.From.RunningSince);
            Assert.Equal("body text", copy.BodyAsString);
            Assert.Equal("SW2", copy.Destination);

            Assert.Equal("body text", SNEBSMessage.FromString(message.AsString()).BodyAsString);
            // ToString gives the URI, the sequence number, the quoted nice name, both serial
            // numbers, class.service:port and then the body.
            Assert.Equal("Stats #66 \"Nice\" (SW1/hw1 ) [Class.Svc:8080]  - body text", message.ToString());
        }

        /// <summary>
        /// The cases are a header block with no blank line ending it, a wrong first word, and
        /// HTTP/1.0 instead of HTTP/1.1.
        /// </summary>
        [Theory]
        [InlineData("SNEBS Stats HTTP/1.1\r\nSwSerialNo: a\r\n")]
        [InlineData("HELLO Stats HTTP/1.1\r\n\r\n")]
        [InlineData("SNEBS Stats HTTP/1.0\r\n\r\n")]
        public void RejectsMalformedHeaders(string data)
        {
            Assert.ThrowsAny<Exception>(() => SNEBSMessage.FromString(data));
        }

        [Fact]
        public void KeepsDefaultsForNumbersThatDoNotParse()
        {
            var message = SNEBSMessage.FromString("SNEBS Stats HTTP/1.1\r\nSwSerialNo: a\r\nMsgSeqNo: x\r\nSvcPort: y\r\nDistance: z\r\nRunSince: w\r\n\r\n");
            // The serial number is still upper-cased, the sequence number falls back to -1, port
            // and distance fall back to 0, and the start time falls back to DateTime.MinValue.
            Assert.Equal("A", message.From.SwSerialNo);
            Assert.Equal(-1, message.From.MsgSeqNo);
            Assert.Equal(0, message.From.SvcPort);
            Assert.Equal(0, message.From.Distance);
            Assert.Equal(DateTime.MinValue, message.From.RunningSince);
        }

        [Fact]
        public void KeepsTextAndBytesAbove127()
        {
            var message = NewMessage("\u041f\u0440\u0438\u0432\u0435\u0442");
            message.From.NiceName = "\u041a\u0443\u0445\u043d\u044f";
            var copy = SNEBSMessage.FromBytes(message.AsBytes());
            Assert.Equal(message.BodyAsString, copy.BodyAsString);
            Assert.Equal(message.From.NiceName, copy.From.NiceName);

            message.Body = new byte[] { 0, 127, 128, 200, 255 };
            // Covers the byte values 0, 127, 128, 200 and 255, including bytes that a 7-bit text
            // encoding would lose.
            Assert.Equal(message.Body, SNEBSMessage.FromBytes(message.AsBytes()).Body);
        }
    }
}
