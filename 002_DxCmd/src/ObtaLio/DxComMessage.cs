/*
 * Builds, encodes and decodes the messages of a length-prefixed binary protocol, and maps the same
 * fields to and from an XML form. Inbound bytes pass through one of three unwrap methods, for the
 * stream frame, the datagram with a 16-bit length, and the encapsulated datagram with no length.
 * Each produces a DecodeInfo, decrypting type 4 frames through the cipher where that method
 * handles it, and Apply then reads the message id, action or status, parameters and extensions
 * into the fields. Outbound, Serialize and EncodeEncapsulatedDatagram write the same payload
 * layout through the pack helpers, and the size methods mirror those helpers. Decoding into an
 * existing instance replaces its parameters, correlation id and attachments.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Linq;

// The web admin decodes the DxCom frames it gets over its WebSocket with DxComMessage.Decode.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DxWebAdmin")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DxNode")]

namespace ObtaLio
{
	/// ---------------------------------------------------------------------------
	/// 
	/// 	The Message class wraps the messages sent over the DxCom protocol. This
	/// 	class has code to both serialize and deserialize messages, so a client
	/// 	application need not deal with the details of the protocol.
	/// 
	/// 	The frame layout is a 6 byte little endian header:
	/// 	OFFSET  SIZE  NAME         DESCRIPTION
	/// 	0       4     PAYLOADLEN   Payload length, excluding this header
	/// 	4       1     MSGTYPE      Message Type
	/// 	5       1     FLAGS        Flags
	/// 
	/// 	FLAGS is any combination of the following:
	/// 	1 Is a cluster pulse message
	/// 	2 Is the final response to a command
	/// 	4 Extensions follow the parameters
	/// 
	/// 	The payload starts with the message id. Commands and status messages
	/// 	then hold the action, responses the status code as a string. Then
	/// 	follow the parameter count, the parameters and the optional extensions.
	/// 	Integers are 7 bit variable length encoded, strings are length prefixed
	/// 	UTF-8.
	/// 
	/// 	An encrypted frame (MSGTYPE 4) holds the message type and flags in the
	/// 	first two bytes of the decrypted data.
	/// 
	/// ---------------------------------------------------------------------------

	public class DxComMessage
	{
		/// <summary>
		/// Four length bytes plus the type and flags bytes. Every unwrap method except the
		/// encapsulated one also needs at least this many bytes before it reads anything, even when
		/// the datagram header turns out to be 4 bytes.
		/// </summary>
		public const int HeaderLength = 6;
		/// <summary>
		/// When the outer type byte has this value, the payload is ciphertext, and the real type
		/// and flags are the first DecryptedHeaderLength bytes of the plaintext.
		/// </summary>
		public const int EncryptedType = 4;
		public const int DecryptedHeaderLength = 2;
		/// <summary>
		/// 2 MiB, which is 2,097,152 bytes. It is checked on the read path (the unwrap methods and
		/// ReceiveAsync) and on the write path (Serialize and WriteFrameHeader).
		/// </summary>
		public const int MaxPayloadLength = 2 * 1024 * 1024;

		// Type of message
		public DxComMessageType Type
		{
			get { return m_iMsgType; }
			set { m_iMsgType = value; }
		}
		// True if this is a command, independent of what kind
		public bool IsCommand
		{
			get { return m_iMsgType == DxComMessageType.Command; }
		}
		// True if this is a response
		public bool IsResponse
		{
			get { return m_iMsgType == DxComMessageType.Response; }
		}
		// True if this is a asynchronous status update message
		public bool IsStatus
		{
			get { return m_iMsgType == DxComMessageType.Status; }
		}
		// Message id, the first field of the payload
		public uint XID
		{
			get { return m_uMessageId; }
			set { m_uMessageId = value; }
		}
		// Action name of a command or status message
		public string Action
		{
			get { return m_strAction; }
			set { m_strAction = value; }
		}
		// Status code of a response
		public int Status
		{
			get { return m_iStatus; }
			set { m_iStatus = value; }
		}
		// The parameters for the command
		public List<string> Params
		{
			get { return m_vParams; }
			set { m_vParams = value; }
		}

		/// <summary>
		/// Stays null until an attachment extension is decoded or a list is assigned. On encode,
		/// each entry becomes one attachment extension.
		/// </summary>
		public List<byte[]>? Attachments
		{
			get { return m_vData; }
			set { m_vData = value; }
		}
		// True if this is a cluster pulse message
		public bool ClusterPulse
		{
			get { return m_bIsClusterPulse; }
			set { m_bIsClusterPulse = value; }
		}
		// True if this is the final response to a command
		public bool IsFinal
		{
			get { return m_bIsFinal; }
			set { m_bIsFinal = value; }
		}
		// True if the message came in encrypted
		public bool IsEncrypted
		{
			get { return _encrypted; }
		}
		/// <summary>
		/// Guid.Empty means there is no correlation id. Any other value adds a guid extension on
		/// encode and a guid element in ToXml.
		/// </summary>
		public Guid CorrelationId
		{
			get { return CorrelationGuid; }
			set { CorrelationGuid = value; }
		}

		public DxComMessage()
		{
			m_iMsgType = DxComMessageType.Command;
			m_vParams = new List<string>();
		}

		public DxComMessage(DxComMessageType t)
		{
			m_iMsgType = t;
			m_vParams = new List<string>();
		}

		/// <summary>
		/// Apply throws DxComProtocolError on a malformed payload, so this constructor throws as
		/// well rather than returning a half-filled message.
		/// </summary>
		internal DxComMessage(DecodeInfo frame)
		{
			m_vParams = new List<string>();
			Apply(frame);
		}

		/// <summary>
		/// The parameter and attachment lists are new lists, but the attachment byte arrays are
		/// shared with the source, so changing their contents affects both messages.
		/// </summary>
		public DxComMessage Clone()
		{
			DxComMessage m = new DxComMessage(m_iMsgType);
			m.m_strAction = m_strAction;
			m.m_uMessageId = m_uMessageId;
			m.m_iStatus = m_iStatus;
			m.m_bIsClusterPulse = m_bIsClusterPulse;
			m.m_bIsFinal = m_bIsFinal;
			m._encrypted = _encrypted;
			m.CorrelationGuid = CorrelationGuid;
			m.m_vParams.AddRange(m_vParams);
			if (m_vData != null)
				m.m_vData = new List<byte[]>(m_vData); // shallow clone of just data object
			return m;
		}

		/// <summary>
		/// Copies the action and message id so that the peer can match the response to its command.
		/// The status stays 0, the parameters stay empty and the correlation id is not copied.
		/// </summary>
		public DxComMessage CreateResponse(bool isFinal = true)
		{
			DxComMessage response = new DxComMessage(DxComMessageType.Response);
			response.m_strAction = m_strAction;
			response.m_uMessageId = m_uMessageId;
			response.m_bIsFinal = isFinal;
			return response;
		}

		public DxComMessage(string action, DxComMessageType t = DxComMessageType.Command)
		{
			m_iMsgType = t;
			m_vParams = new List<string>();
			m_strAction = action;
		}

		/// <summary>
		/// The type must be set before LoadFromXml runs, because that method branches on it:
		/// Command and Status read an action element, while Response reads status.
		/// </summary>
		public DxComMessage(Stream s, DxComMessageType t = DxComMessageType.Command)
		{
			m_iMsgType = t;
			m_vParams = new List<string>();

			var xDoc = new XmlDocument();
			xDoc.Load(s);
			LoadFromXml(xDoc);
		}

		/// <summary>
		/// Returns 0 when fewer than 6 bytes are available from offset. Otherwise it returns header
		/// plus payload length, without checking that the payload has arrived. For example, length
		/// bytes 10 00 00 00 give 16 + 6 = 22.
		/// </summary>
		public static int GetMessageLength(byte[] buf, int bufLen = -1, int offset = 0)
		{
			if (bufLen < 0)
				bufLen = buf.Length;
			if (bufLen < offset + HeaderLength)
				return 0;
			// Little-endian: byte 0 is the least significant. For example, 2C 01 00 00 gives 0x12C
			// = 300.
			int pl = (buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24));
			return HeaderLength + pl;
		}

		public static DxComMessage FromXmlString(string s, DxComMessageType t = DxComMessageType.Command)
		{
			DxComMessage result = new DxComMessage(t);
			result.deserializeString(s);
			return result;
		}

		public static DxComMessage FromXmlDocument(XmlDocument doc, DxComMessageType t = DxComMessageType.Command)
		{
			DxComMessage result = new DxComMessage(t);
			result.LoadFromXml(doc);
			return result;
		}

		/// <summary>
		/// When the header or the payload is incomplete, this returns bytesConsumed 0 and a partly
		/// filled DecodeInfo. The caller must then wait for more bytes and must not pass that
		/// result to Apply.
		/// </summary>
		internal static DecodeInfo ParseFrame(byte[] buf, int bufLen, int offset, DxComCipher cipher, out int bytesConsumed)
		{
			DecodeInfo result = new DecodeInfo();
			if (bufLen < 0) bufLen = buf.Length;
			if (bufLen < offset + HeaderLength)
			{
				bytesConsumed = 0;
				return result;
			}

			int pl = (buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24));
			result.data = buf;
			result.offset = offset + HeaderLength;
			result.length = pl;
			result.msgtype = buf[offset + 4];
			result.flags = buf[offset + 5];
			// The size is checked before completeness, so a bad header is rejected at once instead
			// of waiting for 2 MiB. A top length byte of 0x80 or more turns the shifted int
			// negative, which is also rejected.
			if (pl < 0 || pl > MaxPayloadLength)
				throw new DxComProtocolError(string.Format("Inbound message too large: {0}", pl));
			if (bufLen < offset + HeaderLength + pl)
			{
				bytesConsumed = 0;
				return result;
			}
			if (result.msgtype == EncryptedType)
			{
				if (cipher == null)
					throw new DxComMissingCryptographicKeyError();
				int newlen;
				// Decrypt returns a different buffer. From here on, data, offset and length refer
				// to the plaintext, where the payload starts after the two inner header bytes.
				buf = cipher.Decrypt(buf, offset + HeaderLength, pl, out newlen);
				// The plaintext must hold at least one byte beyond the inner type and flags,
				// because every payload starts with a message id.
				if (newlen <= DecryptedHeaderLength)
					throw new DxComProtocolError("Decrypted message is too short");
				result.data = buf;
				result.offset = DecryptedHeaderLength;
				result.length = newlen - DecryptedHeaderLength;
				result.msgtype = buf[0];
				result.flags = buf[1];
				result.encrypted = true;
			}

			// Counts the outer frame as it sat in the input buffer, not the decrypted length.
			bytesConsumed = HeaderLength + pl;
			return result;
		}

		/// <summary>
		/// The datagram header is normally 2 little-endian length bytes followed by type and flags,
		/// giving a 4-byte header with a maximum payload of 65,535 bytes.
		/// </summary>
		internal static DecodeInfo DatagramDecodeUnwrap(byte[] buf, int bufLen, int offset, DxComCipher cipher, out int bytesConsumed)
		{
			DecodeInfo result = new DecodeInfo();
			if(bufLen < 0) bufLen = buf.Length;
			if (bufLen < offset + HeaderLength)
			{
				bytesConsumed = 0;
				return result;
			}

			int headerLength = 4;

			int pl = (buf[offset] | (buf[offset + 1] << 8));

			result.data = buf;
			result.length = pl;
			result.msgtype = buf[offset + 2];
			result.flags = buf[offset + 3];

			// Version 1 headers didn't have the version number as the first byte
			if(result.msgtype == 0)
			{
				// In this older 6-byte layout, pl keeps only the low two length bytes. For
				// example, 20 00 00 00 01 00 gives pl = 32; the zero at position 2 selects this
				// layout, and the type becomes 1, read from byte 4.
				headerLength = HeaderLength;
				result.msgtype = buf[offset + 4];
				result.flags = buf[offset + 5];
			}

			result.offset = offset + headerLength;
			if (pl > MaxPayloadLength)
				throw new DxComProtocolError(string.Format("Inbound message too large: {0}", pl));
			if (bufLen < offset + headerLength + pl)
			{
				bytesConsumed = 0;
				return result;
			}

			if (result.msgtype == EncryptedType)
			{
				if (cipher == null)
					throw new DxComMissingCryptographicKeyError();
				int newlen;
				buf = cipher.Decrypt(buf, offset + headerLength, pl, out newlen);
				if (newlen <= DecryptedHeaderLength)
					throw new DxComProtocolError("Decrypted message is too short");
				result.data = buf;
				result.offset = DecryptedHeaderLength;
				result.length = newlen - DecryptedHeaderLength;
				result.msgtype = buf[0];
				result.flags = buf[1];
				result.encrypted = true;
			}

			bytesConsumed = headerLength + pl;
			return result;
		}

		/// <summary>
		/// There is no length field: the payload length is bufLen minus the two header bytes. There
		/// is no decryption step either, so the type byte passes through unchanged.
		/// </summary>
		internal static DecodeInfo DatagramEncapDecodeUnwrap(byte[] buf, int bufLen, int offset, DxComCipher cipher, out int bytesConsumed)
		{
			DecodeInfo result = new DecodeInfo();
			if (bufLen < 2)
			{
				bytesConsumed = 0;
				return result;
			}

			int pl = bufLen - 2;
			result.data = buf;
			result.offset = offset + 2;
			result.length = pl;
			result.msgtype = buf[offset];
			result.flags = buf[offset + 1];

			if (pl > MaxPayloadLength)
				throw new DxComProtocolError(string.Format("Inbound message too large: {0}", result.length));

			// The whole buffer counts as consumed, because one datagram holds exactly one message.
			bytesConsumed = bufLen;
			return result;
		}

		/// <summary>
		/// Reads the fields in the same order the encoders write them, and requires that the read
		/// position ends exactly at the payload end. For a type outside the switch, only the
		/// message id is read, so any further payload bytes make it throw.
		/// </summary>
		internal void Apply(DecodeInfo frame)
		{
			int pos = frame.offset;
			int endpos = frame.offset + frame.length;

			// The id comes before the type switch because every payload, whatever its type, starts
			// with it.
			m_uMessageId = parseUint(frame.data, endpos, ref pos);
			m_iMsgType = (DxComMessageType)frame.msgtype;
			_encrypted = frame.encrypted;
			m_vParams.Clear();
			// These resets stop a correlation id or attachments left from an earlier decode into
			// this instance from surviving when the new payload has no extensions.
			CorrelationGuid = Guid.Empty;
			m_vData = null;

			switch (m_iMsgType)
			{
				case DxComMessageType.Command:
				case DxComMessageType.Status:
					m_strAction = parseString(frame.data, endpos, ref pos);
					parseStringList(frame.data, endpos, ref pos, m_vParams);
					if ((frame.flags & 0x04) != 0)
						parseExtensions(frame.data, endpos, ref pos);
					m_bIsClusterPulse = (frame.flags & 0x01) != 0;
					break;
				case DxComMessageType.Response:
					// Responses carry the status code as a string
					if (!int.TryParse(parseString(frame.data, endpos, ref pos), out m_iStatus))
						throw new DxComProtocolError("Malformed DxCom payload");
					parseStringList(frame.data, endpos, ref pos, m_vParams);
					if ((frame.flags & 0x04) != 0)
						parseExtensions(frame.data, endpos, ref pos);
					m_bIsClusterPulse = (frame.flags & 0x01) != 0;
					m_bIsFinal = (frame.flags & 0x02) != 0;
					break;
			}

			// If we haven't consumed all the bytes of the payload, we have 
			// an integrity issue with the payload.
			if (!(pos == endpos))
			{
				throw new DxComProtocolError("Malformed DxCom payload");
			}
		}

		/// <summary>Reads one WebSocket message, which carries one DxCom frame; null when the socket closes.</summary>
		internal static async System.Threading.Tasks.Task<DxComMessage> ReceiveAsync(System.Net.WebSockets.WebSocket ws, byte[] buf)
		{
			int len = 0;
			System.Net.WebSockets.WebSocketReceiveResult r;
			do
			{
				// The buffer doubles whenever a fragment fills it, for example 4,096 to 8,192
				// bytes. Once it holds header plus MaxPayloadLength bytes and is still full, the
				// message is rejected. Array.Resize replaces only this method's local reference,
				// not the caller's array.
				if (len == buf.Length)
				{
					if (len >= HeaderLength + MaxPayloadLength)
						throw new DxComProtocolError(string.Format("Inbound message too large: {0}", len));
					Array.Resize(ref buf, buf.Length * 2);
				}
				r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, len, buf.Length - len), System.Threading.CancellationToken.None);
				len += r.Count;
			} while (!r.EndOfMessage);
			// A close message returns null without decoding anything, whatever bytes were
			// received.
			if (r.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
				return null;
			var m = new DxComMessage();
			// No cipher is passed here, so an encrypted frame makes ParseFrame throw
			// DxComMissingCryptographicKeyError.
			m.Decode(buf, len);
			return m;
		}

		/// <summary>
		/// Returns the number of bytes consumed. A return of 0 means the frame is incomplete, and
		/// in that case Apply is not called, so the message fields stay as they were.
		/// </summary>
		internal int Decode(byte[] buf, int bufLen = -1, int offset = 0, DxComCipher cipher = null)
		{
			if (bufLen < 0)
				bufLen = buf.Length;
			int n;
			DecodeInfo frame = ParseFrame(buf, bufLen, offset, cipher, out n );
			if (n > 0)
				Apply(frame);
			return n;
		}

		/// <summary>
		/// Reads little-endian groups of 7 bits, where a set high bit means another byte follows.
		/// For example, AC 02 gives 0x2C | (2 &lt;&lt; 7) = 300. Running past endpos before the
		/// final byte throws.
		/// </summary>
		private uint parseUint(byte[] buf, int endpos, ref int pos)
		{
			int p = pos;
			int parsedBytes = 0;
			uint res = 0;
			bool fContinue = true;
			while (fContinue)
			{
				if (p >= endpos)
					throw new DxComProtocolError("Malformed DxCom packet");
				res |= ((uint)(buf[p] & 0x7f)) << (7 * parsedBytes);
				fContinue = (buf[p] & 0x80) != 0;
				++parsedBytes;
				++p;
			}
			pos = p;
			return res;
		}

		/// <summary>
		/// The prefix counts UTF-8 bytes, not characters. A prefix above int.MaxValue turns
		/// negative in the cast and is rejected, as is any string that would run past the payload
		/// end. For example, 03 61 62 63 reads "abc".
		/// </summary>
		private string parseString(byte[] buf, int endpos, ref int pos)
		{
			int n = (int)parseUint(buf, endpos, ref pos);
			if (n < 0 || pos + n > endpos)
				throw new DxComProtocolError("Malformed DxCom packet");
			string s = Encoding.UTF8.GetString(buf, pos, n);
			pos += n;
			return s;
		}

		/// <summary>
		/// A count followed by that many strings. The strings are appended to the list, which Apply
		/// clears first.
		/// </summary>
		private void parseStringList(byte[] buf, int endPos, ref int pos, List<string> list)
		{
			int nCount = (int) parseUint(buf, endPos, ref pos);
			if(nCount < 0)
				throw new DxComProtocolError("Malformed DxCom packet");

			for(int i = 0; i < nCount; i ++)
				list.Add(parseString(buf, endPos, ref pos));
		}

		/// <summary>
		/// Each extension is a kind, a byte length and that many bytes. A kind not handled by the
		/// switch is stepped over using its length. A later guid extension overwrites an earlier
		/// one.
		/// </summary>
		private void parseExtensions(byte[] buf, int endPos, ref int pos)
		{
			uint nextensions = parseUint(buf, endPos, ref pos);
			for(uint n = 0; n < nextensions; n++)
			{
				ExtensionKind nType = (ExtensionKind) parseUint(buf, endPos, ref pos);
				int length = (int) parseUint(buf, endPos, ref pos);
				if(length < 0 || pos + length > endPos)
					throw new DxComProtocolError("Malformed DxCom packet");

				switch(nType)
				{
					case ExtensionKind.Guid:
						if(length != 16)
							throw new DxComProtocolError("Malformed DxCom packet");

						byte[] guidData = new byte[16];
						Array.Copy(buf, pos, guidData, 0, 16);

						CorrelationGuid = new Guid(guidData);
						break;

					case ExtensionKind.Attachment:
						if(m_vData == null)
							m_vData = new List<byte[]>();
					
						// The attachment is copied out so it does not keep a reference to the
						// frame buffer, which the caller may reuse.
						byte[] objData = new byte[length];
						if(length > 0)
							Array.Copy(buf, pos, objData, 0, length);

					    m_vData.Add(objData);
						break;
				}

				// Advances past the body for every kind, including unknown ones, so the position
				// stays aligned for the next extension.
				pos += length;
			}
		}

		/// <summary>
		/// Frame size plus the encoded parameter list: the count prefix and each length-prefixed
		/// string.
		/// </summary>
		public int GetEncodedSize(int paddingLen = 4)
		{
			return GetFrameSize(paddingLen) + packSize(m_vParams);
		}

		public int GetFrameSize(int paddingLen = 4)
		{
			// Sums the header, the message id, either the status text or the action string
			// depending on the type, and the whole extension block.
			return HeaderLength + packSize(m_uMessageId) + (m_iMsgType == DxComMessageType.Response ? stringSize(m_iStatus.ToString()) : stringSize(m_strAction)) + extensionSize();
		}

		public static int GetAttachmentsSize(IEnumerable<string> packetList)
		{
			return packSize(packetList);
		}

		/// <summary>
		/// Each attachment costs its kind byte, its length prefix and its data, plus one shared
		/// count prefix. For example, two 10-byte attachments give (1 + 1 + 10) * 2 + 1 = 25.
		/// </summary>
		public static int GetAttachmentsSize(IEnumerable<byte[]> packetList)
		{
			int result = 0;
			int extensionCount = 0;

			foreach(byte[] data in packetList)
			{
				result += packSize((uint)ExtensionKind.Attachment) + dataSize(data);
				extensionCount++;
			}

			return result + packSize((uint)extensionCount);
		}

		/// <summary>
		/// Writes a header placeholder first and patches the length in at the end, once the payload
		/// size is known. A paddingLen below 4 drops the extensions and clears flag 4.
		/// </summary>
		internal byte[] Serialize(int paddingLen = 4, DxComCipher cipher = null)
		{
			CryptoStream cstream = null;
			MemoryStream mstream = null;
			int extension_count = paddingLen >= 4 ? extensionCount() : 0;
			try
			{
				mstream = new MemoryStream();

				byte[] hdrbuf = new byte[HeaderLength];
				Stream sink;
				if(cipher == null)
				{
					hdrbuf[4] = (byte)m_iMsgType;
					hdrbuf[5] = (byte)getFlags(extension_count);
					mstream.Write(hdrbuf, 0, hdrbuf.Length);
					sink = mstream;
				}
				else
				{
					// The outer header stays in clear text with type 4 and flags 0. The real type
					// and flags go into the encrypted stream as its first two bytes. EncryptSetup
					// is called only after the clear header has been written, so the header is not
					// encrypted.
					hdrbuf[4] = EncryptedType;
					hdrbuf[5] = 0;
					mstream.Write(hdrbuf, 0, hdrbuf.Length);
					cstream = cipher.EncryptSetup(mstream);
					hdrbuf[0] = (byte)m_iMsgType;
					hdrbuf[1] = (byte)getFlags(extension_count);
					cstream.Write(hdrbuf, 0, DecryptedHeaderLength);
					sink = cstream;
				}

				packUint(sink, m_uMessageId);
				switch (m_iMsgType)
				{
					case DxComMessageType.Command:
					case DxComMessageType.Status:
						packString(sink, m_strAction);
						packStringArray(sink, m_vParams);
						if(extension_count > 0)
							packExtensions(sink, extension_count);
						break;
					case DxComMessageType.Response:
						packString(sink, m_iStatus.ToString());
						packStringArray(sink, m_vParams);
						if(extension_count > 0)
							packExtensions(sink, extension_count);
						break;
				}
				// FlushFinalBlock must run before ToArray, or the last cipher block would be
				// missing from the output.
				if(cstream != null)
					cstream.FlushFinalBlock();

				hdrbuf = mstream.ToArray();
				// When encrypting, this is the ciphertext length. For example, a 40-byte array
				// gives a length field of 34.
				int msglen = hdrbuf.Length - HeaderLength;
				if(msglen > MaxPayloadLength)
					throw new DxComProtocolError("DxComMessage too long");
				// Gives the cipher the finished ciphertext region in place. This happens before
				// the length bytes are written, and those bytes are outside the region.
				if(cstream != null)
					cipher.EncryptFinish(hdrbuf, HeaderLength, msglen);
				// The length is written last and little-endian. Bytes 4 and 5 already hold the
				// type and flags from the placeholder.
				hdrbuf[0] = (byte)(msglen & 0xff);
				hdrbuf[1] = (byte)((msglen >> 8) & 0xff);
				hdrbuf[2] = (byte)((msglen >> 16) & 0xff);
				hdrbuf[3] = (byte)((msglen >> 24) & 0xff);

				return hdrbuf;
			}
			finally
			{
				// The crypto stream is disposed before the memory stream it wraps.
				if (cstream != null) cstream.Dispose();
				if (mstream != null) mstream.Dispose();
			}
		}

		/// <summary>
		/// Produces the layout read by DatagramEncapDecodeUnwrap: the type and flags bytes, then
		/// the payload, with no length field and no encryption. Extensions are written whenever any
		/// are present.
		/// </summary>
		public byte[] EncodeEncapsulatedDatagram()
		{
			MemoryStream mstream = null;
			int extension_count = extensionCount();
			try
			{
				mstream = new MemoryStream();
				mstream.WriteByte((byte)m_iMsgType);
				mstream.WriteByte((byte)getFlags(extension_count));

				packUint(mstream, m_uMessageId);
				switch (m_iMsgType)
				{
					case DxComMessageType.Command:
					case DxComMessageType.Status:
						packString(mstream, m_strAction);
						packStringArray(mstream, m_vParams);
						if(extension_count > 0)
							packExtensions(mstream, extension_count);
						break;
					case DxComMessageType.Response:
						packString(mstream, m_iStatus.ToString());
						packStringArray(mstream, m_vParams);
						if(extension_count > 0)
							packExtensions(mstream, extension_count);
						break;
				}

				return mstream.ToArray();
			}
			finally
			{
				if(mstream != null) mstream.Dispose();
			}
		}

		/// <summary>
		/// Writes the same 6-byte header that Serialize produces, for a payload built elsewhere.
		/// </summary>
		internal static void WriteFrameHeader(byte[] buf, int offset, DxComMessageType t, int msglen, byte flags)
		{
			if (msglen < 0 || msglen > MaxPayloadLength) throw new DxComProtocolError("DxCom message too long");
			buf[offset] = (byte)(msglen & 0xff);
			buf[offset + 1] = (byte)((msglen >> 8) & 0xff);
			buf[offset + 2] = (byte)((msglen >> 16) & 0xff);
			buf[offset + 3] = (byte)((msglen >> 24) & 0xff);
			buf[offset + 4] = (byte)t;
			buf[offset + 5] = flags;
		}

		/// <summary>
		/// The 4-byte datagram header read by DatagramDecodeUnwrap. Its 16-bit length caps the
		/// payload at 65,535 bytes.
		/// </summary>
		internal static void WriteShortFrameHeader(byte[] buf, int offset, DxComMessageType t, int msglen, byte flags)
		{
			if (msglen < 0 || msglen > 0xFFFF) throw new DxComProtocolError("DxCom datagram message too long");
			buf[offset] = (byte)(msglen & 0xff);
			buf[offset + 1] = (byte)((msglen >> 8) & 0xff);
			buf[offset + 2] = (byte)t;
			buf[offset + 3] = flags;
		}

		/// <summary>
		/// Writes only the type and flags. msglen is only range-checked, because the encapsulated
		/// form carries no length.
		/// </summary>
		public static void EncodeEncapsulatedDatagramHeader(byte[] buf, int offset, DxComMessageType t, int msglen, byte flags)
		{
			if (msglen < 0 || msglen > 0xFFFF) throw new DxComProtocolError("DxCom datagram message too long");
			buf[offset] = (byte)t;
			buf[offset + 1] = flags;
		}

		/// <summary>
		/// The bits match the FLAGS table. Bit 4 is set only when extensions will be written, which
		/// is the signal the decoder uses to parse an extension block.
		/// </summary>
		private int getFlags(int extension_count)
		{
			int flags = 0;
			if (m_bIsClusterPulse)
				flags |= 0x01;
			if (m_bIsFinal)
				flags |= 0x02;
			if (extension_count > 0)
				flags |= 0x04;
			return flags;
		}
		
		/// <summary>
		/// The number of bytes packUint writes: one per started group of 7 bits. For example, 0
		/// gives 1, 300 gives 2 and uint.MaxValue gives 5.
		/// </summary>
		private static int packSize(uint n)
		{
			if (n <= 0x7F) return 1;
			if (n <= 0x3FFF) return 2;
			if (n <= 0x1FFFFF) return 3;
			if (n <= 0xFFFFFFF) return 4;
			return 5;
		}

		/// <summary>
		/// Writes the low group first and always writes at least one byte, so 0 is encoded as the
		/// single byte 00.
		/// </summary>
		private static void packUint(Stream mstream, uint n)
		{
			bool fContinue = true;
			while (fContinue)
			{
				byte b = (byte)(n & 0x7f);
				n = (n >> 7);
				if (n != 0)
					b |= 0x80;
				else
					fContinue = false;
				mstream.WriteByte(b);
			}
		}

		private static int stringSize(string s)
		{
			return packSize((uint)s.Length) + Encoding.UTF8.GetByteCount(s);
		}

		private static void packString(Stream mstream, string s)
		{
			byte[] b = Encoding.UTF8.GetBytes(s);
			packUint(mstream, (uint)b.Length);
			mstream.Write(b, 0, b.Length);
		}

		/// <summary>
		/// Includes the count prefix, so an empty list costs 1 byte.
		/// </summary>
		private static int packSize(IEnumerable<string> us)
		{
			int len = 0;
			uint n = 0;
			foreach (string s in us)
			{
				len += stringSize(s);
				++n;
			}
			return len + packSize(n);
		}

		/// <summary>
		/// A count prefix followed by each string, which is the layout parseStringList expects.
		/// </summary>
		private static void packStringArray(Stream mstream, List<string> us)
		{
			packUint(mstream, (uint)us.Count);
			foreach (string s in us)
				packString(mstream, s);
		}

		/// <summary>
		/// One for a non-empty correlation id plus one per attachment. This must agree with what
		/// packExtensions writes; its assertion checks that it does.
		/// </summary>
		private int extensionCount()
		{
			int result = 0;
			if (CorrelationGuid != Guid.Empty)
				result++;
			if (m_vData != null)
				result += m_vData.Count;

			return result;
		}

		/// <summary>
		/// A guid extension takes 1 + 1 + 16 = 18 bytes. For example, a guid plus one 100-byte
		/// attachment gives 18 + 102 + 1 (the count) = 121.
		/// </summary>
		private int extensionSize()
		{
			int result = 0;
			uint extensionCount = 0;
			if (CorrelationGuid != Guid.Empty)
			{
				result += packSize((uint)ExtensionKind.Guid) + packSize(16) + 16;
				extensionCount++;
			}
			if (m_vData != null)
			{
				foreach(byte[] data in m_vData)
				{
					extensionCount++;
					result += packSize((uint)ExtensionKind.Attachment) + dataSize(data);
				}
			}

			return result + packSize(extensionCount);
		}

		private static int dataSize(byte[] data)
		{
			return packSize((uint)data.Length) + data.Length;
		}

		/// <summary>
		/// Writes the guid first and then the attachments; the decoder accepts them in any order.
		/// The assertions are compiled in because TRACE is defined at the top of this file.
		/// </summary>
		private void packExtensions(Stream mstream, int extensionCount)
		{
			Trace.Assert(extensionCount > 0);
			packUint(mstream, (uint)extensionCount);

			if (CorrelationGuid != Guid.Empty)
			{
				packUint(mstream, (uint)ExtensionKind.Guid);
				packUint(mstream, 16);
				mstream.Write(CorrelationGuid.ToByteArray(), 0, 16);
				extensionCount--;
			}
			if(m_vData != null)
			{
				foreach(byte[] data in m_vData)
				{
					packUint(mstream, (uint)ExtensionKind.Attachment);
					packUint(mstream, (uint)data.Length);
					mstream.Write(data, 0, data.Length);
					extensionCount--;
				}
			}

			Trace.Assert(extensionCount == 0);
		}

		/// <summary>
		/// The type must already be set. Parameters are taken from every para element under the
		/// root, in document order. guid, final and isclusterpulse are read only by their presence
		/// or text.
		/// </summary>
		protected void LoadFromXml(XmlDocument d)
		{
			bool base64 = false;
			switch (m_iMsgType)
			{
				case DxComMessageType.Command:
				case DxComMessageType.Status:
					Action = d.DocumentElement.SelectSingleNode("action").InnerText;
					m_iStatus = 0;
					// Parameters of these two actions are held as base64 text in the XML and are
					// decoded back to UTF-8 strings here.
					base64 = Action == "install-sql" || Action == "upgrade-sql";
					break;
				case DxComMessageType.Response:
					Action = "";
					// Convert.ToInt32 throws on non-numeric status text.
					m_iStatus = Convert.ToInt32(d.DocumentElement.SelectSingleNode("status").InnerText);
					m_bIsFinal = d.DocumentElement.SelectSingleNode("final") != null;
					break;
				default:
					throw new Exception("Attempting to decode unknown message type");
			}
			m_vParams.Clear();
			foreach (XmlNode n in d.DocumentElement.GetElementsByTagName("para"))
			{
				string s = n.InnerText;
				if (base64)
					s = unB64(s);
				m_vParams.Add(s);
			}
			XmlElement gElm = (XmlElement) d.DocumentElement.SelectSingleNode("guid");
			if(gElm != null)
				CorrelationGuid = new Guid(gElm.InnerText);

			m_bIsClusterPulse = d.DocumentElement.SelectSingleNode("isclusterpulse") != null;
		}

		private void deserializeString(string s)
		{
			XmlDocument d = new XmlDocument();
			d.LoadXml(s);
			LoadFromXml(d);
		}

		private static string b64(string s)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			return Convert.ToBase64String(bytes);
		}

		private static string unB64(string s)
		{
			byte[] bytes = Convert.FromBase64String(s);
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// With noEncoding set, the XML declaration is left out and the output is cut near 256
		/// characters: the room that is left is filled with the start of the encoded parameter,
		/// followed by "...&lt;/para&gt;", and the remaining parameters are dropped. For example,
		/// at length 240 a 50-character parameter contributes its first 16 characters.
		/// </summary>
		public string ToXml(bool noEncoding = false)
		{
			StringBuilder result = new StringBuilder();
			if (!noEncoding)
				result.Append("<?xml version=\"1.0\"  ?>");
			result.Append("<rss>");
			switch (m_iMsgType)
			{
				case DxComMessageType.Command:
				case DxComMessageType.Status:
					result.Append("<action>");
					result.Append(WebUtility.HtmlEncode(Action));
					result.Append("</action>");
					break;
				case DxComMessageType.Response:
					result.Append("<status>");
					result.Append(m_iStatus.ToString());
					result.Append("</status>");
					break;
				default:
					throw new Exception("Attempting to encode unknown message type");
			}
			bool base64 = m_iMsgType == DxComMessageType.Command && (Action == "install-sql" || Action == "upgrade-sql");
			result.Append("<params>");
			foreach (string s in m_vParams)
			{
				result.Append("<para>");
				if (!string.IsNullOrEmpty(s))
				{
					// HtmlEncode escapes the markup characters so that the values survive as XML
					// text. Parameters of the sql commands are written as base64 to match
					// LoadFromXml.
					string s2 = base64 ? b64(s) : WebUtility.HtmlEncode(s);
					if (noEncoding && result.Length + s2.Length > 256)
					{
						if (result.Length < 256)
							result.Append((base64 ? b64(s) : WebUtility.HtmlEncode(s)).Substring(0, 256 - result.Length));
						result.Append("...</para>");
						break;
					}
					result.Append(s2);
				}
				result.Append("</para>");
			}
			result.Append("</params>");
			// Written in the default Guid text form, which the Guid(string) constructor in
			// LoadFromXml parses back.
			if(CorrelationGuid != Guid.Empty)
			{
				result.Append("<guid>");
				result.Append(CorrelationGuid.ToString());
				result.Append("</guid>");
			}
			if (ClusterPulse)
				result.Append("<isclusterpulse />");
			if (IsFinal)
				result.Append("<final />");
			result.Append("</rss>");
			return result.ToString();
		}

		/// <summary>
		/// No cipher is used, and extensions are included when there are any.
		/// </summary>
		public static implicit operator byte[](DxComMessage m)
		{
			return m.Serialize(4, null);
		}

		/// <summary>
		/// A value without a named case gives "Unknown" followed by its number.
		/// </summary>
		public static string GetKindName(DxComMessageType t)
		{
			switch (t)
			{
				case DxComMessageType.Command:
					return "Command";
				case DxComMessageType.Response:
					return "Response";
				case DxComMessageType.Status:
					return "Status";
				case DxComMessageType.EncryptedWrapper:
					return "EncryptedWrapper";
				case DxComMessageType.Pipe:
					return "Pipe";
				case DxComMessageType.TlsWrapper:
					return "TlsWrapper";
				case DxComMessageType.SpokeAddressPipe:
					return "SpokeAddressPipe";
				default:
					return string.Format("Unknown{0}", (int)t);
			}
		}

		/// <summary>
		/// For each byte value, eight shift steps are run, XORing in the seed whenever the low bit
		/// is set, which builds a table for a bit-reflected CRC.
		/// </summary>
		static private uint[] calcCRC32Table(uint seed)
		{
			const int KBYTES = 256;
			uint[] CRCtable = new uint[KBYTES];

			for (int c1 = 0; c1 < KBYTES; c1++)
			{
				uint value = (uint)c1;
				for (int c2 = 8; c2 > 0; --c2)
				{
					if ((value & 1) == 1)
						value = ((value >> 1) ^ seed);
					else
						value = (value >> 1);
				}
				CRCtable[c1] = value;
			}

			return CRCtable;
		}

		/// <summary>
		/// Processes one byte per step: the low byte of the running value is XORed with the data
		/// byte, and the result indexes the table.
		/// </summary>
		static private uint calcCRC32(byte[] data, int pos, int length, uint CRCvalue) 
		{
			int endpos = pos + length;

			for (int i = pos; i < endpos; ++i)
			{
				ulong index = ((CRCvalue & 0xff) ^ data[i]);
				CRCvalue = (CRCvalue >> 8);
				CRCvalue = CRCvalue ^ CRCtable[index];
			}

			return CRCvalue;
		}

		/// <summary>
		/// The table is built on first use and kept in a static field. The running value starts
		/// with all bits set and is inverted at the end.
		/// </summary>
		static private uint xCRC32digest(byte[] data, int offset, int length)
		{
			if (CRCtable == null)
				CRCtable = calcCRC32Table(0xEDB88320);

			return (calcCRC32(data, offset, length, 0xFFFFFFFF) ^ 0xFFFFFFFF);
		}

		/// <summary>
		/// Builds a one-line log form, such as "action: p1, p2" or "status: …". Empty parameters
		/// appear as &lt;empty&gt;, attachments as the length, "b@" and 8 hex digits of the digest,
		/// followed by the guid and FINAL when present. A type outside the switch gives only its
		/// kind name.
		/// </summary>
		private string describe(bool noEncoding = false)
		{
			StringBuilder s = new StringBuilder();
			switch (m_iMsgType)
			{
				case DxComMessageType.Command:
				case DxComMessageType.Status:
					s.Append(Action);
					s.Append(": ");
					break;
				case DxComMessageType.Response:
					s.Append(m_iStatus.ToString());
					s.Append(": ");
					break;
				default:
					return GetKindName(m_iMsgType);
			}
			bool base64 = m_iMsgType == DxComMessageType.Command && (Action == "install-sql" || Action == "upgrade-sql");
			bool first = true;
			foreach (string p in Params)
			{
				string p2 = p;
				if (string.IsNullOrEmpty(p2))
					p2 = "<empty>";
				if (first)
					first = false;
				else
					s.Append(", ");

                // For the two sql commands, parameters are shown in their base64 form, as ToXml
                // writes them.
                string p3 = base64 ? b64(p2) : p2;
				// The same cut near 256 characters as in ToXml, marked with "..." and stopping the
				// parameter loop. Attachments are still listed after it.
				if (noEncoding && s.Length + p3.Length > 256)
				{
					if (s.Length < 256)
						s.Append(p3.Substring(0, 256 - s.Length));
					s.Append("...");
					break;
				}
				s.Append(p3);
			}
            if (Attachments != null)
            {
                foreach (byte[] data in Attachments)
                {
                    if (first)
                        first = false;
                    else
                        s.Append(", ");
                    s.AppendFormat("{0}b@{1:X8}", data.Length, xCRC32digest(data, 0, data.Length));
                }
            }

            if (CorrelationGuid != Guid.Empty)
            {
                s.Append(" GUID:");
                s.Append(CorrelationGuid.ToString());
            }
            if (IsFinal)
				s.Append(" FINAL");
			return s.ToString();
		}

		/// <summary>
		/// The full description, without truncation.
		/// </summary>
		public override string ToString()
		{
			return describe();
		}

		/// <summary>
		/// The description cut near 256 characters.
		/// </summary>
		public string MessageType()
		{
			return describe(true);
		}


		/// <summary>
		/// offset and length locate the payload inside data, which is the decrypted buffer when
		/// encrypted is set. msgtype and flags are then taken from the inner header. An instance
		/// returned for an incomplete frame can still have data null.
		/// </summary>
		internal class DecodeInfo
		{
			public byte[] data;
			public int offset;
			public int length;
			public int msgtype;
			public int flags;
			public bool encrypted;
		}

		/// <summary>
		/// These numeric values are the kind codes written on the wire.
		/// </summary>
		private enum ExtensionKind
		{
			Guid = 1,
			Attachment = 2,
		}



		private DxComMessageType m_iMsgType;
		private uint m_uMessageId;
		private string m_strAction;
		private int m_iStatus;
		private List<string> m_vParams;
		private List<byte[]> m_vData;
		private bool m_bIsClusterPulse;
		private bool m_bIsFinal;
		/// <summary>
		/// Set only by Apply and copied by Clone. Serialize decides whether to encrypt from its
		/// cipher argument, not from this field.
		/// </summary>
		internal bool _encrypted; // set if message came in encrypted
		internal Guid CorrelationGuid;
		/// <summary>
		/// Shared by all instances and built lazily by xCRC32digest.
		/// </summary>
		private static uint[] CRCtable;
	}
}
