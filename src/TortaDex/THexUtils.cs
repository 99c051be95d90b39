using System;
using System.Text;
using System.IO;

namespace TortaDex 
{

	/// <summary>
	/// Threshold H85 extended hex file format
	/// 
	/// :<length><llcc><recordtype><data><checksum>
	/// Data Records: Addr16  = llcc
	/// 			  RecordType = 00
	///               data      = 0 - 30
	/// Ext Addr Records: Addr16 = llcc
	/// 			  recordType = 04
	///               data		 = 0-ffff - Replaces upper ls 16 bits
	/// </summary>
	public class THexUtils
	{
		public enum HexStatus {HEX_OK, HEX_RECORD_END, HEX_UNKNOWN_RECORD_TYPE, HEX_RECORD_FORMAT_ERROR, HEX_RECORD_CHECKSUM_ERROR, HEX_PROG_ERROR};
		public enum HexRecordType {HEX_DATA_RECORD, HEX_END_RECORD, HEX_BASE_RECORD, HEX_START_SEG_ADDR_RECORD, HEX_EXT_LINEAR_ADDR_RECORD, HEX_LINEAR_START_ADDR_RECORD};
		private const uint PHYSICAL_ADDRESS_MASK=0x1fffffff;
		private const string ASCII_HEX="0123456789ABCDEF";

		private const uint CHECKSUM_ONES_COMP_OFFSET = 0xAAAAAAAA/2;
		private const uint U32MAX = 0xffffffff;
		private const ulong BIT_33 = 0x100000000;
		/// <summary>
		/// A flat image of memory, must be defined by the project
		/// </summary>
		private HexStatus FStatus;
		private byte[] FImage;
		private uint FExtLinearAddr;  // default, should be configured by program
		private uint FApplicationBase;
		private int FImageEndIndex;

		public THexUtils() 
		{
			// Allocate internal image
			FImage = new byte[2097152];
			// Fill Image array with 0xFF
			for(int i = 0;i<FImage.Length;i++) 
				FImage[i]=0xff;
		}

		/// <summary>
		/// Access to the last error encounterd while processing the hex file
		/// </summary>
		public HexStatus status 
		{
			get 
			{
				return(FStatus);
			}
			set 
			{
				FStatus = value;
			}
		}

		/// <summary>
		/// This is the starting physical address of the application.
		/// </summary>
		public uint ApplicationBase 
		{
			get 
			{	
				return(FApplicationBase);
			}
			set 
			{
				FApplicationBase = PHYSICAL_ADDRESS_MASK & value;
			}
		}
		/// <summary>
		/// Take a string representing input, process it and store it in the image.
		/// Raise error if unrecognized record type found.
		/// </summary>
		/// <param name="lineBuf">Raw line from hex file</param>
		public HexRecordType ProcessHexLine(string lineBuf) 
		{
			byte c;
			byte checkSum;
			int index;
			int length=0;
			uint addr = 0;
			uint physAddr, internalAddr;
			HexRecordType recordType = HexRecordType.HEX_BASE_RECORD;

			status = HexStatus.HEX_OK;

			// Convert length
			if(status == HexStatus.HEX_OK) 
			{
				if(lineBuf.Length < 11 || lineBuf[0] != ':') 
					status = HexStatus.HEX_RECORD_FORMAT_ERROR;
				else 
					length = AsciiHexU8(lineBuf.Substring(1, 2));
			}

			// Compute checksum
			if(status == HexStatus.HEX_OK) 
			{
				index=0;
				checkSum = 0;

				// Compute the checksum over the length, addr, recordType, data and checksum fields
				// 1 + 2 + 4 + 2 + length + 4

				for(;index<length + 5;index ++)
					checkSum += AsciiHexU8(lineBuf.Substring((index * 2) + 1, 2));

				// If computed checksum not zero, then unrecoverable error
				if(status == HexStatus.HEX_OK && checkSum != 0)
					// Checksum from computed from inverted record 
					status = HexStatus.HEX_RECORD_CHECKSUM_ERROR;
			}

			// Get addr
			if(status == HexStatus.HEX_OK) 
				addr = AsciiHexU16(lineBuf.Substring(3, 4));

			// Get recordType
			if(status == HexStatus.HEX_OK) 
			{
				recordType =(HexRecordType) AsciiHexU8(lineBuf.Substring(7, 2));

				// Switch with recordtype, collect data, 
				switch (recordType) 
				{
					case HexRecordType.HEX_EXT_LINEAR_ADDR_RECORD:
						FExtLinearAddr = AsciiHexU16(lineBuf.Substring(9, 4));
						break;
					case HexRecordType.HEX_DATA_RECORD:
						// Convert FExtLinearAddr + addr into physical address
						physAddr = (FExtLinearAddr << 16) + addr;
						physAddr &= PHYSICAL_ADDRESS_MASK;

						if (physAddr >= FApplicationBase) 
						{
							// Adjust for start of program address
							// Note application base should be a physical address
							internalAddr = physAddr - FApplicationBase;

							// Save the end of image section or boundary
							if (internalAddr + length > FImageEndIndex) 
								FImageEndIndex = (int)internalAddr + length;

							// Store data in indicated addr
							for (index=0;index<length;index ++) 
							{
								c = AsciiHexU8(lineBuf.Substring(9 + (index * 2), 2));
								FImage[internalAddr + index] = c;
							}
						}
						break;
						// Currently not used when conversion done with Greenhills 
					case HexRecordType.HEX_LINEAR_START_ADDR_RECORD:
					case HexRecordType.HEX_BASE_RECORD:
					case HexRecordType.HEX_START_SEG_ADDR_RECORD:
					case HexRecordType.HEX_END_RECORD:
					default:
						status = HexStatus.HEX_UNKNOWN_RECORD_TYPE;
						break;
				}
			}
			return(recordType);
		}

		private byte AsciiHexU8(string input) 
		{
			byte index;
			byte res=0;

			for(index=0;status == HexStatus.HEX_OK && index<2;index ++) 
			{
				res<<=4;
				res += HexToBinary(input[index]);
			}
			if(status != HexStatus.HEX_OK) 
				res = 0;
			return(res);
		}

		private ushort AsciiHexU16(string input) 
		{
			byte index;
			ushort res=0;

			for(index=0;status == HexStatus.HEX_OK && index<4;index ++) 
			{
				res<<=4;
				res += HexToBinary(input[index]);
			}
			if(status != HexStatus.HEX_OK) res = 0;
			return(res);
		}

		private uint AsciiHexU32(string input) 
		{
			byte index;
			uint res=0;

			for(index=0;status == HexStatus.HEX_OK && index<8;index ++) 
			{
				res<<=4;
				res += HexToBinary(input[index]);
			}
			if(status != HexStatus.HEX_OK) 
				res = 0;
			return(res);
		}

		private byte HexToBinary(char input) 
		{
			byte res=0;

			if(status == HexStatus.HEX_OK) 
				if(!Uri.IsHexDigit(input)) 
					status = HexStatus.HEX_RECORD_FORMAT_ERROR;
				else 
				{
					input = char.ToUpper(input);
					if(input <= '9') 
						res = (byte)(input - '0');
					else 
						res =(byte) ((input - 'A') + 10);
				}
			return(res);
		}

		private int AsciiHexToInt(char character) 
		{
			int res = 0;
			character = char.ToUpper(character);
			if(Uri.IsHexDigit(character)) 
			{
				if(character <= '9') 
					res = character - '0';
				else 
					res = (character - 'A') + 10;
			}
			return(res);
		}

		/// <summary>
		/// Compress a line 6 bits per char
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		public string CompressTo64bitEncLine(string line) 
		{
			int i, j, temp1, temp2, ti2;
			StringBuilder compLine = new StringBuilder(line.Length);
			compLine.Length = compLine.Capacity;
			
			j = 0;
			i = 1;
			compLine[j++]='#';
			while(i < line.Length) 
			{
				temp2 = ti2 = 0;
				temp1 = AsciiHexToInt(line[i++]);
				if(i < line.Length) 
					temp2 = AsciiHexToInt(line[i++]);
				if(i < line.Length) 
					ti2 = AsciiHexToInt(line[i++]);
				temp1 += (ti2 & 0x03) <<4;
				temp2 += (ti2 & 0x0c) <<2;
				compLine[j++] =(char) ('0' + temp1);
				compLine[j++] = (char)('0' + temp2);
			}
			compLine.Length = j;
			return(compLine.ToString());
		}

		public string Uncompress64bitEncLine(string line) 
		{
			int i, j;
			char halfByte1, halfByte2;
			byte b1, b2;
			StringBuilder compLine = new StringBuilder(2 * line.Length);
			compLine.Length = compLine.Capacity;

			if(line[0] == '#') 
			{
				j = 0;
				i = 1;
				compLine[j++] = ':';
				while(i < line.Length) 
				{
					halfByte1 = line[i++];

					halfByte2 = line[i];
					// Process strings with odd number of chars
					if(halfByte2 != '\0') 
						i++;
					else 
						halfByte2 = '0';

					// Retrieve 4 bit values from printable ascii
					b1 = (byte)(halfByte1 - '0');
					b2 = (byte)(halfByte2 - '0');
					// make into 8 bit values
					compLine[j++] = ASCII_HEX[b1 & 0x0f];
					compLine[j++] = ASCII_HEX[b2 & 0x0f];
					compLine[j++] = ASCII_HEX[(b1 >> 4 & 0x03) + (b2 >> 2 & 0x0c)];
				}
			}
			else 
				throw(new Exception("Invalid line type"));
			// Use this property of StringBuilder to make string properly otherwise will have tacked on null chars
			compLine.Length = j;
			return(compLine.ToString());
		}

		/// <summary>
		/// Write out the processed hex image
		/// </summary>
		public void WriteImage() 
		{
			int i;
			FileStream bfs = new FileStream("image.bin", FileMode.OpenOrCreate, FileAccess.Write);
			bfs.Position = 0;
			for(i=0;i<FImage.Length;i++) 
				bfs.WriteByte(FImage[i]);
			bfs.Close();	
		}

		public uint OnesCompAdd(uint value1, uint value2) 
		{
			uint sum = value2;
			if(value1 > U32MAX - sum)
				sum++;
			sum += value1;
			return(sum);
		}

		/// <summary>
		/// Check sum all records in the image. This uses the one's compliment sum of 32 bit words
		/// from the complete image
		/// </summary>
		/// <returns></returns>
		public uint ChecksumOnesCompliment32OnImage()
		{
			uint word1, word2, word3, word4, next, checksum;
			checksum = 0xAAAAAAAA;
			// Checksum must take into account amount of padding necessary.
			// Calculate checksum for every 32 bit word taking into account that
			// bytes may not be multiple of 4
			next = 20;
			while(next < FImageEndIndex) 
			{
				if(next < FImageEndIndex - 3) 
				{
					word1 = FImage[next++];
					word2 = FImage[next++];
					word2 <<= 8;
					word3 = FImage[next++];
					word3 <<= 16;
					word4 = FImage[next++];
					word4 <<= 24;
					word1 = word4 + word3 + word2 + word1;
					checksum = OnesCompAdd(word1, checksum);
				}
				else 
					checksum = OnesCompAdd(FImage[next++], checksum);
			}
			checksum = ~checksum;
			return(checksum);
		}
	}
}
