/*
 * The rules that a download rests on: THexUtils' records, frames and checksum, and the script
 * command words.
 */
using System.IO;
using TortaDex;
using Xunit;

namespace AlberelDownLoader.Tests
{
    public class THexUtilsTests
    {
        [Fact]
        public void DataRecordsLandAtTheirAddressLessTheBase()
        {
            THexUtils hex = new THexUtils();
            hex.ApplicationBase = 0x120000;
            Assert.Equal(THexUtils.HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD, hex.ProcessHexLine(":020000040012E8"));
            Assert.Equal(THexUtils.HexRecordType.HEX_DATA_RECORD, hex.ProcessHexLine(":01001000AB44"));
            Assert.Equal(THexUtils.HexStatus.HEX_OK, hex.status);
            // The next extended linear address moves the load address 64 KB on
            hex.ProcessHexLine(":020000040013E7");
            hex.ProcessHexLine(":01001000AB44");
            hex.WriteImage();
            byte[] image = File.ReadAllBytes("image.bin");
            File.Delete("image.bin");
            Assert.Equal(0xAB, image[0x10]);
            Assert.Equal(0xFF, image[0x11]);
            Assert.Equal(0xAB, image[0x10010]);
        }

        [Fact]
        public void BadRecordsAreReported()
        {
            THexUtils hex = new THexUtils();
            hex.ProcessHexLine(":01001000AB45");
            Assert.Equal(THexUtils.HexStatus.HEX_RECORD_CHECKSUM_ERROR, hex.status);
            foreach (string bad in new string[] {":01001000AG44", "01001000AB44", ":0000"})
            {
                Assert.Equal(THexUtils.HexRecordType.HEX_BASE_RECORD, hex.ProcessHexLine(bad));
                Assert.Equal(THexUtils.HexStatus.HEX_RECORD_FORMAT_ERROR, hex.status);
            }
            // The end record is read but not kept
            Assert.Equal(THexUtils.HexRecordType.HEX_END_RECORD, hex.ProcessHexLine(":00000001FF"));
            Assert.Equal(THexUtils.HexStatus.HEX_UNKNOWN_RECORD_TYPE, hex.status);
        }

        [Fact]
        public void FramesCompressToSixBitsAndBack()
        {
            THexUtils hex = new THexUtils();
            Assert.Equal("#020004P1>8", hex.CompressTo64bitEncLine(":020000040012E8"));
            foreach (string line in File.ReadAllLines(Path.Combine(TDeviceLine.BinFolder, "Example.hex")))
            {
                string frame = hex.CompressTo64bitEncLine(line);
                Assert.True(frame.Length < line.Length);
                // Padded with zero digits to whole groups of three
                Assert.Matches("^" + line + "0{0,2}$", hex.Uncompress64bitEncLine(frame));
            }
        }

        [Fact]
        public void ImageChecksumSkipsTheHeaderAndCarriesAround()
        {
            THexUtils hex = new THexUtils();
            hex.ProcessHexLine(":1A0000000000000000000000000000000000000000000000FFFFFF7F010267");
            // From byte 20: AAAAAAAA plus the word 7FFFFFFF with its end-around carry, then the
            // bytes 01 and 02 one by one, complemented
            Assert.Equal(0xD5555552u, hex.ChecksumOnesCompliment32OnImage());
        }
    }

    public class TScriptCommandsTests
    {
        [Fact]
        public void CommandIdsIgnoreCase()
        {
            Assert.Equal(TCommandIds.scSetBaud, ScriptCommands.GetCommandId("~setbaud"));
            Assert.Equal(TCommandIds.scComment, ScriptCommands.GetCommandId("~#"));
            Assert.Equal(TCommandIds.scExpectEcho, ScriptCommands.GetCommandId("~EXPECTECHO"));
            Assert.Equal(TCommandIds.scNotACommand, ScriptCommands.GetCommandId("~Nope"));
        }

        [Fact]
        public void ParseCommandSplitsOnSpacesAndCommas()
        {
            Assert.Equal(new string[] {"~WaitForMsg", "2000", "OK", "3"}, ScriptCommands.ParseCommand("~WaitForMsg 2000,OK  3"));
        }
    }
}
