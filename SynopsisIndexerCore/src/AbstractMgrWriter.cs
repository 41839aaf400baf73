/*
 * Appends one abstract record per content id to a single file and records each record's start
 * offset in a pointer table keyed by that id. createNew builds a fresh MemoryHash, creates the
 * file and reserves a 4-byte header, so it must run before any write. Each public writer packs its
 * fields into the reused curAbstract buffer behind big-endian length prefixes and passes the
 * result to writeAbstract. writeAbstract appends the record at nextAppendPosition, encrypting it
 * for image and IM types when a key of the expected size is given. persist stores
 * nextAppendPosition in the header, closes both streams and persists the pointer table, so no
 * write can follow it.
 */
using System;
using System.Data;
using System.Text;
using System.IO;

using Synopsis.Globals;

using ThumbnailMCpp;

namespace Synopsis.IndexerCore
{
	//Manages the abstract file
	//writes abstracts given a content id
	public class AbstractMgrWriter : AbstractMgrBase
	{
		//thumbs
		private const int thumbWidthPixelSmall = 80;
		/// <summary>
		/// The small value 80 also serves as a character cap for headlines and paragraphs, not only
		/// as a thumbnail size; the large value is used only for the second thumbnail.
		/// </summary>
		private const int thumbWidthPixelLarge
			= 150;
		/// <summary>
		/// Paths and the read-only flag are handed to the base; nothing is opened here, which is
		/// left to createNew.
		/// </summary>
		public AbstractMgrWriter(string abstractFile,
			string filePathAddressTable, string filePathContent,
			bool readOnly)
			: base(abstractFile, filePathAddressTable, filePathContent,
			readOnly)
		{
		}

		#region Life Cycle

		/// <summary>
		/// The pointer table is built before the try, so an exception from it reaches the caller
		/// instead of returning false. The file is created or truncated, and its first four zero
		/// bytes are a placeholder that persist later overwrites with the end-of-data offset.
		/// </summary>
		public bool createNew()
		{
			pointerTable = new MemoryHash(
				myFilePathAddressTable, myFilePathContent, isReadOnly);
			pointerTable.createNew();
			try
			{
				abstractStream
					= new FileStream(myAbstractFile, FileMode.Create,
						FileAccess.Write, FileShare.ReadWrite);
				// All writes go through this 64 KB buffer; the raw FileStream is kept as well so
				// that both can be closed on failure or in persist.
				BufferedStream bStream
					= new BufferedStream(abstractStream,
						65536);
				abstractStreamBuf = bStream;
				//write initial 4 bytes (current length)
				bStream.WriteByte(0);
				bStream.WriteByte(0);
				bStream.WriteByte(0);
				bStream.WriteByte(0);
				// Always 4 here, since the only bytes written so far are the header placeholder.
				nextAppendPosition = (uint)bStream.Position;
			}
			catch (Exception ex)
			{
				if (abstractStreamBuf != null)
				{
					abstractStreamBuf.Close();
				}
				if (abstractStream != null)
				{
					abstractStream.Close();
				}
				Logging.errMsg("could not create AbstractMgr", ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stores nextAppendPosition big-endian in the reserved header; for example, 76352
		/// (0x00012A40) becomes the bytes 00 01 2A 40. The streams are closed on success and on
		/// failure alike, so this is the writer's last call. The return value on success is the
		/// pointer table's own persist result.
		/// </summary>
		public bool persist(bool isVersionA)
		{
			try
			{
				//persist him self first
				abstractStreamBuf.Seek(0, SeekOrigin.Begin);
				//write first 4 bytes
				abstractStreamBuf.WriteByte((byte)(nextAppendPosition >> 24));
				abstractStreamBuf.WriteByte((byte)((nextAppendPosition >> 16)
					& 0xFF));
				abstractStreamBuf.WriteByte((byte)((nextAppendPosition >> 8)
					& 0xFF));
				abstractStreamBuf.WriteByte((byte)(nextAppendPosition
					& 0xFF));

				// Closing the buffered stream first flushes its pending bytes, including the
				// header just rewritten, into the FileStream before that stream is closed.
				abstractStreamBuf.Close();
				abstractStream.Close();

				return pointerTable.persist(isVersionA);
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not persist abstract mgr", ex);
				if (abstractStreamBuf != null)
				{
					abstractStreamBuf.Close();
				}
				if (abstractStream != null)
				{
					abstractStream.Close();
				}
				return false;
			}
		}
		#endregion

		//for email item
		// 4 lengths (4 bytes each, network order): headline, subtitle,
		// addtlText1, addtlText2, followed by the utf8 texts in that order
		public bool writeAbstractFromEmailItem(UInt32 contentID, OutlookObject emailItem)
		{
			//write starting at length 4 bytes
			int startStoreContentAt = 4*4;
			// curAbstract is shared by all writers and only ever grown, so a larger buffer left by
			// an earlier call is reused. Email text starts at offset 16, after four 4-byte length
			// slots.
			if (curAbstract == null || curAbstract.Length < 12240)
			{
				curAbstract = new byte[12240];
			}

			// Each call writes its field at the running offset and returns the bytes written,
			// which both advances the offset and becomes that field's length prefix; with a
			// 20-byte headline, the subtitle starts at 36.
			int headlineLen = emailItem.headlineToArray(ref curAbstract, startStoreContentAt, thumbWidthPixelSmall);
			startStoreContentAt += headlineLen;
			int subtitleLen = emailItem.subtitleToArray(ref curAbstract, startStoreContentAt, 10000);
			startStoreContentAt += subtitleLen;

			int addtlText1Len = emailItem.addtlText1ToArray(ref curAbstract, startStoreContentAt, thumbWidthPixelSmall);
			startStoreContentAt += addtlText1Len;
			int addtlText2Len = emailItem.addtlText2ToArray(ref curAbstract, startStoreContentAt, 256);
			startStoreContentAt += addtlText2Len;

			// The length slots are filled only after all fields are written, because the lengths
			// are known only once the fields have been written.
			curAbstract[0] = (byte)(headlineLen >> 24);
			curAbstract[1] = (byte)((headlineLen >> 16) & 0xFF);
			curAbstract[2] = (byte)((headlineLen >> 8) & 0xFF);
			curAbstract[3] = (byte)(headlineLen & 0xFF);

			curAbstract[4] = (byte)(subtitleLen >> 24);
			curAbstract[5] = (byte)((subtitleLen >> 16) & 0xFF);
			curAbstract[6] = (byte)((subtitleLen >> 8) & 0xFF);
			curAbstract[7] = (byte)(subtitleLen & 0xFF);

			curAbstract[8] = (byte)(addtlText1Len >> 24);
			curAbstract[9] = (byte)((addtlText1Len >> 16) & 0xFF);
			curAbstract[10] = (byte)((addtlText1Len >> 8) & 0xFF);
			curAbstract[11] = (byte)(addtlText1Len & 0xFF);

			curAbstract[12] = (byte)(addtlText2Len >> 24);
			curAbstract[13] = (byte)((addtlText2Len >> 16) & 0xFF);
			curAbstract[14] = (byte)((addtlText2Len >> 8) & 0xFF);
			curAbstract[15] = (byte)(addtlText2Len & 0xFF);

			// The key is null, and EmailItem is not an encryptable type, so email records are
			// always stored in plain form.
			return writeAbstract(contentID, (byte)Constants.AbstractType.EmailItem,
				curAbstract, 0, headlineLen + subtitleLen + addtlText1Len +
					addtlText2Len + 4 * 4, null);

		}

		//for text, cannot encrypt
		public bool writeAbstractFromString(UInt32 contentID, string content)
		{
			// Null or empty text counts as success, but no record is written and the content id
			// gets no pointer.
			if (content == null || content == String.Empty)
			{
				Logging.warnMsg(
					"try to write emptry content abstract, skipped",null);
				return true;
			}
			// Four bytes per UTF-16 char plus ten exceeds the largest UTF-8 output plus the 4-byte
			// prefix, so GetBytes cannot run past the buffer.
			if (curAbstract == null || curAbstract.Length < 4 * content.Length + 10)
			{
				curAbstract = new byte[4 * content.Length + 10];
			}

			// The encoder throws on invalid surrogates; this method has no catch, so such an
			// exception reaches the caller.
			UTF8Encoding uft8Encoder = new UTF8Encoding(false, true);
			int convertLength = uft8Encoder.GetBytes(content, 0,
				content.Length, curAbstract, 4);
			curAbstract[0] = (byte)(convertLength >> 24);
			curAbstract[1] = (byte)((convertLength >> 16) & 0xFF);
			curAbstract[2] = (byte)((convertLength >> 8) & 0xFF);
			curAbstract[3] = (byte)(convertLength & 0xFF);
			// Text is not in canEncrypt, so this record is plain regardless of the null key.
			return writeAbstract(contentID, (byte)Constants.AbstractType.Text,
				curAbstract, 0, convertLength + 4, null);
		}

		//for surf history
		public bool writeAbstractFromSurfhistory(UInt32 contentID, byte [] content,
			int length, string url, string titleText)
		{
			try
			{
				//write title, content+ url
				if (curAbstract == null || curAbstract.Length < 18832)
				{
					curAbstract = new byte[18832];
				}

				// Record layout: three big-endian 4-byte lengths (headline, body, url) at offsets
				// 0, 4 and 8, then those bytes in that order from offset 12.
				int abstractLen, headLen, urlLen;
				//write content
				abstractLen = 0;
				headLen = 0;
				urlLen = 0;
				// With a title, the headline is the title cut to 80 chars and the body comes from
				// the content. Without one, buildAbstract takes both headline and body from the
				// content's paragraphs.
				if (titleText != null && titleText != String.Empty)
				{
					buildAbstractHeadlineString(titleText, curAbstract, 12, ref headLen);
					buildAbstractSubtitle(content, length, curAbstract, 12 + headLen, ref abstractLen);
				}
				else
				{
					//use the first pharagraph + sub-text
					buildAbstract(content, length, curAbstract, 12, ref headLen, ref abstractLen);
				}

				//write url
				if (url != null && url != String.Empty)
				{
					UTF8Encoding uft8Encoder = new UTF8Encoding();
					// a long address gets a larger buffer rather than losing the abstract
					int need = 12 + headLen + abstractLen + uft8Encoder.GetByteCount(url);
					// For example, a 50-byte headline, a 9000-byte body and a 300-byte url need
					// 9362 bytes, which is under the 18832 floor, so no resize happens.
					if (curAbstract.Length < need)
					{
						Array.Resize(ref curAbstract, need);
					}
					// The default encoder replaces invalid chars instead of throwing, so the url
					// never aborts the record.
					urlLen = uft8Encoder.GetBytes(url, 0,
						url.Length, curAbstract, 12 + headLen + abstractLen);
				}

				curAbstract[0] = (byte)(headLen >> 24);
				curAbstract[1] = (byte)((headLen >> 16) & 0xFF);
				curAbstract[2] = (byte)((headLen >> 8) & 0xFF);
				curAbstract[3] = (byte)(headLen & 0xFF);
				curAbstract[4] = (byte)(abstractLen >> 24);
				curAbstract[5] = (byte)((abstractLen >> 16) & 0xFF);
				curAbstract[6] = (byte)((abstractLen >> 8) & 0xFF);
				curAbstract[7] = (byte)(abstractLen & 0xFF);
				curAbstract[8] = (byte)(urlLen >> 24);
				curAbstract[9] = (byte)((urlLen >> 16) & 0xFF);
				curAbstract[10] = (byte)((urlLen >> 8) & 0xFF);
				curAbstract[11] = (byte)(urlLen & 0xFF);

				// Stored unencrypted: the key is null and SurfHistory is not an encryptable type.
				return writeAbstract(contentID, (byte)Constants.AbstractType.SurfHistory,
					curAbstract, 0, headLen + abstractLen + urlLen + 12, null);
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not write abstract", ex);
				return false;
			}
		}

		//for IM conversation, the content is in utf8 byte format
		public bool writeAbstractFromText(UInt32 contentID, byte [] content,
			int length, byte [] key)
		{
			// Record layout: two big-endian lengths (headline paragraphs, body) at offsets 0 and
			// 4, with the text from offset 8.
			if (curAbstract == null || curAbstract.Length < 10896)
			{
				curAbstract = new byte[10896];
			}

			int paraLen, subtextLen;
			//write paragraph
			paraLen = 0;
			subtextLen = 0;
			buildAbstract(content, length, curAbstract, 8, ref paraLen, ref subtextLen);
			curAbstract[0] = (byte)(paraLen >> 24);
			curAbstract[1] = (byte)((paraLen >> 16) & 0xFF);
			curAbstract[2] = (byte)((paraLen >> 8) & 0xFF);
			curAbstract[3] = (byte)(paraLen & 0xFF);
			curAbstract[4] = (byte)(subtextLen >> 24);
			curAbstract[5] = (byte)((subtextLen >> 16) & 0xFF);
			curAbstract[6] = (byte)((subtextLen >> 8) & 0xFF);
			curAbstract[7] = (byte)(subtextLen & 0xFF);
			// IM is encryptable, so a key of exactly Crypter.EncryptionKeySize bytes makes this an
			// encrypted record; any other key stores it in plain form.
			return writeAbstract(contentID, (byte)Constants.AbstractType.IM, curAbstract,
				0, paraLen + subtextLen + 8, key);
		}
		//for picture
		public bool writeAbstractPic(UInt32 contentID, string sourcePath, byte[] key)
		{
			try
			{
				if (curAbstract == null || curAbstract.Length < 50000)
				{
					curAbstract = new byte[50000];
				}
				//copy data to memory stream
				MemoryStream mStream = new MemoryStream(curAbstract, 0, 50000, true, true);
				int headerLen = 8;
				mStream.Seek(headerLen, SeekOrigin.Begin);
				//create 80 * 80 for small
				int endSmall, endLarge;
				Thumbnail thumbnailer = new Thumbnail();
				try
				{
					// On success, the stream position marks the end of the small thumbnail; on
					// failure its length becomes zero by setting the end back to the header.
					if (thumbnailer.CreateThumb(sourcePath, mStream,
						thumbWidthPixelSmall, thumbWidthPixelSmall))
					{
						endSmall = (int)mStream.Position;
					}
					else
					{
						endSmall = headerLen;
					}
				}
				catch (Exception ce)
				{
					Logging.errMsg("could not create small pic", ce);
					endSmall = headerLen;
				}

				//create 150 * 150 for large
				mStream.Seek(endSmall, SeekOrigin.Begin);
				try
				{
					if (thumbnailer.CreateThumb(sourcePath, mStream,
						thumbWidthPixelLarge, thumbWidthPixelLarge))
					{
						endLarge = (int)mStream.Position;
					}
					else
					{
						endLarge = endSmall;
					}
				}
				catch (Exception ce)
				{
					Logging.errMsg("could not create small pic", ce);
					endLarge = endSmall;
				}

				int lenSmall = endSmall - headerLen;
				int lenLarge = endLarge - endSmall;
				if (lenSmall < 0)
				{
					lenSmall = 0;
				}
				if (lenLarge < 0)
				{
					lenLarge = 0;
				}
				curAbstract[0] = (byte)(lenSmall >> 24);
				curAbstract[1] = (byte)((lenSmall >> 16) & 0xFF);
				curAbstract[2] = (byte)((lenSmall >> 8) & 0xFF);
				curAbstract[3] = (byte)(lenSmall & 0xFF);
				curAbstract[4] = (byte)(lenLarge >> 24);
				curAbstract[5] = (byte)((lenLarge >> 16) & 0xFF);
				curAbstract[6] = (byte)((lenLarge >> 8) & 0xFF);
				curAbstract[7] = (byte)(lenLarge & 0xFF);
				return writeAbstract(contentID, (byte)Constants.AbstractType.Image,
					curAbstract, 0, lenSmall + lenLarge + 8, key);
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not write abstract", ex);
				return false;
			}
		}

		#region Internal routines
		/// <summary>
		/// Only Image and IM records may be encrypted; all other types ignore any key passed in.
		/// </summary>
		private bool canEncrypt(byte abstractType)
		{
			switch (abstractType)
			{
				case (int)Constants.AbstractType.Image:
				case (int)Constants.AbstractType.IM:
					return true;
				//don't encrypt if not listed here
			}
			return false;
		}

		/// <summary>
		/// A plain record is the type byte, a 4-byte big-endian length and the payload. An
		/// encrypted record is the type ORed with EncryptedMask, the plain length, the encrypted
		/// length, the encrypted bytes and then the key checksum.
		/// </summary>
		private bool writeAbstract(UInt32 contentID, byte abstractType,
			byte [] content, int startPos, int length, byte [] encryptkey)
		{
			try
			{
				// The pointer is recorded once the whole record is written; a record that fails
				// does not map its content id, and the next record is appended over it.
				if (abstractStreamBuf.Position != nextAppendPosition)
				{
					abstractStreamBuf.Seek(nextAppendPosition, SeekOrigin.Begin);
				}
				// A key of any other size silently falls back to a plain record, even for an
				// encryptable type.
				if (canEncrypt(abstractType) && encryptkey != null
					&& encryptkey.Length == Crypter.EncryptionKeySize)
				{
					abstractStreamBuf.WriteByte((byte)(abstractType
						| (int)Constants.AbstractType.EncryptedMask));
					abstractStreamBuf.WriteByte((byte)(length >> 24));
					abstractStreamBuf.WriteByte((byte)((length >> 16) & 0xFF));
					abstractStreamBuf.WriteByte((byte)((length >> 8) & 0xFF));
					abstractStreamBuf.WriteByte((byte)(length & 0xFF));
					//write content
					byte[] retunedEncryptedBuffer;
					int encryptedLength;
					if (Crypter.encrypt(encryptkey, content, startPos,
						length, out retunedEncryptedBuffer, out encryptedLength))
					{
						//write to abstract stream
						//write length
						abstractStreamBuf.WriteByte((byte)(encryptedLength >> 24));
						abstractStreamBuf.WriteByte((byte)(
							(encryptedLength >> 16) & 0xFF));
						abstractStreamBuf.WriteByte((byte)(
							(encryptedLength >> 8) & 0xFF));
						abstractStreamBuf.WriteByte((byte)(encryptedLength & 0xFF));
						//write actual bytes
						abstractStreamBuf.Write(retunedEncryptedBuffer, 0, encryptedLength);
						//generate key check sum
						byte[] checkSumBytes = base.getKeyCheckSum(encryptkey);
						if (checkSumBytes == null)
						{
							Logging.errMsg("could not generate key checksum", null);
							return false;
						}
						//write checksum
						abstractStreamBuf.Write(checkSumBytes, 0, checkSumBytes.Length);
					}
					else
					{
						//encryption failed
						Logging.errMsg("encryption failed, have to skip abstract", null);
						return false;
					}
				}
				else
				{
					//copy directly
					//write old header + length
					abstractStreamBuf.WriteByte(abstractType);
					abstractStreamBuf.WriteByte((byte)(length >> 24));
					abstractStreamBuf.WriteByte((byte)((length >> 16) & 0xFF));
					abstractStreamBuf.WriteByte((byte)((length >> 8) & 0xFF));
					abstractStreamBuf.WriteByte((byte)(length & 0xFF));
					//directly write 
					abstractStreamBuf.Write(content, startPos, length);
				}
				// The pointer is the offset of the record's type byte, which is where a reader
				// starts.
				pointerTable.insertPointer(contentID, nextAppendPosition);
				// For example, a plain record at offset 4 with a 100-byte payload takes 1 + 4 +
				// 100 bytes, so the next record starts at 109.
				nextAppendPosition = (uint)abstractStreamBuf.Position;
				return true;
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not write abstract " , ex);
				return false;
			}
		}

		//Assumptions: 
		//1. utf8 clean, so no 'from-middle-of-byte'
		private void buildAbstractSubtitle(byte[] content, int length,
			byte[] abstrac, int startAbstractAt, ref int subtextLen)
		{
			// Skips leading chars until the first letter or digit, whose start byte becomes
			// prevPos, then copies whole UTF-8 chars from there for at most 10000 bytes. If no
			// letter or digit is found, the length is zero and nothing is copied.
			int startPos = 0;
			int prevPos = startPos;
			bool ready2Start = false;
			char seenChar = ' ';
			//find start of sub text
			while (startPos < length && !ready2Start)
			{
				prevPos = startPos;
				TextUtils.getNextUtf8Char(content, ref startPos,
					length, ref seenChar);
				if (char.IsLetterOrDigit(seenChar))
				{
					ready2Start = true;
				}
			}

			if (!ready2Start)
			{
				subtextLen = 0;
				return;
			}

			// endLastChar trails startPos by one char, so the copy ends on a char boundary and
			// never splits a multi-byte sequence.
			int endLastChar = prevPos;

			//10k bytes max
			while (startPos - prevPos < 10000
				&& startPos < length)
			{
				//store the position
				endLastChar = startPos;
				TextUtils.getNextUtf8Char(content, ref startPos,
					length, ref seenChar);
			}

			subtextLen = endLastChar - prevPos;
			for (int i = 0; i < (endLastChar - prevPos); i ++)
			{
				abstrac[startAbstractAt + i] = content[prevPos + i];
			}
		}

		private void buildAbstractHeadlineString(string headline,
			byte[] abstrac, int startAbstractAt, ref int headLen)
		{
			try
			{
				if (headline == null || headline == String.Empty)
				{
					headLen = 0;
					return;
				}
				// The cut is in UTF-16 chars, not bytes. A cut that splits a surrogate pair leaves
				// a lone surrogate, which this encoder rejects; the catch then yields an empty
				// headline.
				if (headline.Length > thumbWidthPixelSmall)
				{
					headline = headline.Substring(0, thumbWidthPixelSmall);
				}
				UTF8Encoding uft8Encoder = new UTF8Encoding(false, true);
				headLen = uft8Encoder.GetBytes(headline, 0,
					headline.Length, abstrac, startAbstractAt);
			}
			catch (Exception e)
			{
				Logging.errMsg("could not generate headline", e);
				headLen = 0;
			}
		}

		//Assumptions: 
		//1. utf8 clean, so no 'from-middle-of-byte'
		private void buildAbstract(byte[] content, int length,
			byte[] abstrac, int startAbstractAt, ref int headLen, ref int subtextLen)
		{
			// Builds the headline from up to two paragraphs, each cut to its first 80 chars with
			// '<' shown as a space, and followed by "..." if longer than 80 chars or a space
			// otherwise. For "Hi\nyo" the headline is "Hi yo ". The body then rescans the content
			// from the start.
			try
			{
				//seek for pharagraph
				int currentParaseen = 0;
				bool ready2Exit = false;
				int paraStartPos = 0, paraLen = 0;
				int readStartPos = 0;
				headLen = 0;
				int paraMaxLenEnd = 0;
				int charsSeen = 0;
				int endOfHeadStart = int.MinValue;
				int charsWritten, endOfHeadEnd;
				// Stops after two paragraphs, or sooner when getParagraph finds no further letter
				// or digit.
				while (currentParaseen < 2
					&& !ready2Exit)
				{
					if (getParagraph(content, length, readStartPos,
						ref paraStartPos, ref paraLen,
						//for abstrac, we also should treat title as possibly small
						thumbWidthPixelSmall,
						ref paraMaxLenEnd, ref charsSeen))
					{
						if (endOfHeadStart == int.MinValue)
						{
							endOfHeadStart = paraStartPos;
						}
						//found the next pharagraph to read from
						//now copy it to the abstract buffer
						charsWritten = 0;
						// The loop counts bytes, not chars, from the paragraph start to
						// paraMaxLenEnd, so multi-byte chars are copied whole.
						for (endOfHeadEnd = paraStartPos;
							endOfHeadEnd < paraMaxLenEnd;
							endOfHeadEnd ++)
						{
							if (content[paraStartPos + charsWritten] == '<')
							{
								abstrac[startAbstractAt + headLen] = (byte)' ';
							}
							else
							{
								abstrac[startAbstractAt + headLen] =
									content[paraStartPos + charsWritten];
							}
							headLen ++;
							charsWritten ++;
						}
						if (charsSeen > thumbWidthPixelSmall)
						{
							abstrac[startAbstractAt + headLen] = (byte)'.';
							abstrac[startAbstractAt + headLen + 1] = (byte)'.';
							abstrac[startAbstractAt + headLen + 2] = (byte)'.';
							headLen += 3;
						}
						else
						{
							abstrac[startAbstractAt + headLen] = (byte)' ';
							headLen ++;
						}
						// The next search starts where this paragraph ended, so its control-char
						// terminator is skipped by getParagraph's scan for a letter or digit.
						readStartPos = paraStartPos + paraLen;
						currentParaseen ++;
					}
					else
					{
						ready2Exit = true;
					}
				}
				//get to start of subtitle
				startAbstractAt += headLen; //move the write pointer
				// The body is taken from the start of the content, not after the headline, so it
				// can repeat headline text; the check below drops it when it would duplicate the
				// whole headline.
				readStartPos = 0;
				//seek for content, skip '<' xml in one paragraph
				int startPos = readStartPos;
				int prevPos = startPos;
				bool ready2Start = false;
				char seenChar = ' ';
				//find start of sub text
				while (startPos < length && !ready2Start)
				{
					prevPos = startPos;
					TextUtils.getNextUtf8Char(content, ref startPos,
						length, ref seenChar);
					if (char.IsLetterOrDigit(seenChar))
					{
						ready2Start = true;
					}
				}

				if (!ready2Start)
				{
					subtextLen = 0;
					return;
				}

				int endLastChar = prevPos;

				//10k bytes max
				while (startPos - prevPos
					< 10000
					&& startPos < length)
				{
					//store the position
					endLastChar = startPos;
					TextUtils.getNextUtf8Char(content, ref startPos,
						length, ref seenChar);
				}

				subtextLen = endLastChar - prevPos;
				// The body is dropped only when it starts where the first headline paragraph
				// started and is exactly one byte shorter than the headline, that byte being the
				// trailing space.
				if ((prevPos != endOfHeadStart) || (headLen != (subtextLen + 1)))
				{
					//filter out '<xml/>'to ' ' (space)
					for (int i = 0; i < (endLastChar - prevPos); i++)
					{
						// A '<' that is the last copied byte has no following byte to inspect, so
						// it is copied as is.
						if (i < (endLastChar - prevPos - 1)
							&& content[prevPos + i] == '<')
						{
							// Only '<' followed by '/' or a letter becomes a space, so text such
							// as "a < 5" keeps its '<'.
							if (content[prevPos + i + 1] == '/'
								|| char.IsLetter((char)content[prevPos + i + 1]))
							{
								//replace '<xml' with ' '
								abstrac[startAbstractAt + i] = (byte)' ';
								continue;
							}
						}
						abstrac[startAbstractAt + i] =
							content[prevPos + i];
					}
				}
				else
				{
					//identical with headline
					subtextLen = 0;
				}
			}
			catch (Exception ex)
			{
				Logging.errMsg("could not generate abstract", ex);
				subtextLen = 0;
				headLen = 0;
			}
		}

		//Assumptions: 
		//1. utf8 clean, so no 'from-middle-of-byte'
		//gets the next pharagraph (aka 'segment' of words), ending at a
		// control character
		private bool getParagraph(byte[] content, int length,
			int startPos, ref int paraStart, 
			ref int paraLen, int maxLen,
			ref int paraMaxLenEnd, ref int charsSeen)
		{
			// Returns false when no letter or digit follows startPos. Otherwise paraStart is the
			// first such char's start byte and the scan runs to the next control char or the end.
			// For "Hi\nyo" from 0, paraStart is 0, paraLen 2, charsSeen 2 and paraMaxLenEnd 2.
			char seenChar = ' ';
			int prevPos = startPos;
			//get Alpha numeric start
			bool ready2Exit = false;
			while (!ready2Exit && prevPos < length)
			{
				paraStart = prevPos;
				TextUtils.getNextUtf8Char(content, ref prevPos,
					length, ref seenChar);
				if (char.IsLetterOrDigit(seenChar))
				{
					ready2Exit = true;
				}
			}

			if (!ready2Exit)
			{
				return false;
			}

			ready2Exit = false;
			int prevPosLast = prevPos;
			// charsSeen counts the opening char and then every non-control char, so the caller can
			// compare it with maxLen to choose between "..." and a space.
			charsSeen = 1;
			paraMaxLenEnd = prevPos; //just from start at least
			while (!ready2Exit && prevPos < length)
			{
				prevPosLast = prevPos;
				TextUtils.getNextUtf8Char(content, ref prevPos,
					length, ref seenChar);
				//include IsControl as well
				if (char.IsControl(seenChar))
				{
					ready2Exit = true;
				}
				else
				{
					// paraMaxLenEnd stops advancing once maxLen chars are counted, which marks the
					// byte end of the first maxLen chars.
					if (charsSeen < maxLen)
					{
						//extend paraLenMax
						paraMaxLenEnd = prevPos;
					}
					charsSeen ++;
				}
			}

			//mark paraLen accordingly
			paraLen = prevPosLast - paraStart;
			return true;
		}
		#endregion
	}
}
