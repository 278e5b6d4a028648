/*
 * Sends a hand-built DER timestamp request to a server URL and reports the outcome as a display
 * string instead of throwing. RequestTimestamp hashes a fixed table string with SHA-256, passes
 * the digest to BuildTimestampRequest, posts the bytes and hands the response body to
 * TryParseResponseStatus. Encoding goes through WrapSequence, EncodeLength and Concat. Decoding
 * walks the reply with TryEnterSequence, ReadInteger and TryReadLength, which share a caller-owned
 * offset that each one advances past what it consumed. IsErrorResult lets callers classify a
 * returned string by its prefix.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace App.Licensing
{
    internal static class TimestampClient
    {
        public static string RequestTimestamp(string url)
        {
            // Null and whitespace-only URLs collapse to empty and return the table message without
            // any network call.
            url = (url ?? "").Trim();
            if (url.Length == 0)
            {
                return StringTable.GetString(18824);
            }
            // The digest covers a fixed table string, not caller data, so every request carries
            // the same digest and only the nonce differs between calls.
            byte[] requestBody = BuildTimestampRequest(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(StringTable.GetString(18883))));
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = StringTable.GetString(18948);
                request.ContentType = StringTable.GetString(18957);
                request.Accept = StringTable.GetString(19012);
                request.Timeout = 15000;
                // HttpWebRequest needs ContentLength before GetRequestStream opens the upload; the
                // 15000 ms timeout bounds getting the stream and the response.
                request.ContentLength = requestBody.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBody, 0, requestBody.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        // The whole body is buffered before the status check so the parser always
                        // receives a complete array.
                        response.GetResponseStream().CopyTo(buffer);
                        byte[] responseBody = buffer.ToArray();
                        // HttpWebRequest raises WebException for error statuses, so this branch
                        // sees only non-200 replies that did not throw, such as other 2xx codes.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            return StringTable.GetString(19067) + ((int)response.StatusCode).ToString() + StringTable.GetString(13391) + response.StatusDescription;
                        }
                        string error;
                        if (!TryParseResponseStatus(responseBody, out error))
                        {
                            return error;
                        }
                        return StringTable.GetString(19130) + url;
                    }
                }
            }
            catch (WebException webException)
            {
                // A WebException carrying an HTTP response gets the same code-and-description
                // format as the non-200 branch; without one, as on a timeout or refused
                // connection, only the exception message is used.
                using (HttpWebResponse errorResponse = webException.Response as HttpWebResponse)
                {
                    if (errorResponse == null)
                    {
                        return StringTable.GetString(19189) + webException.Message;
                    }
                    return StringTable.GetString(19067) + ((int)errorResponse.StatusCode).ToString() + StringTable.GetString(13391) + errorResponse.StatusDescription;
                }
            }
            catch (Exception exception)
            {
                // Any other exception, including a malformed URL rejected by WebRequest.Create, is
                // returned as text as well.
                return StringTable.GetString(19189) + exception.Message;
            }
        }

        /// <summary>
        /// True only when the string begins with the table string under ordinal comparison; null is
        /// never treated as an error result.
        /// </summary>
        public static bool IsErrorResult(string result)
        {
            if (result != null)
            {
                return result.StartsWith(StringTable.GetString(19242), StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Fields go in this order: version, messageImprint (fixed algorithm bytes plus the digest
        /// behind a two-byte header), nonce, certReq, all wrapped in one outer SEQUENCE. With a
        /// 32-byte digest the messageImprint content is 15 + 2 + 32 = 49 bytes (51 wrapped) and the
        /// outer content 3 + 51 + 10 + 3 = 67, giving a 69-byte request in which every length fits
        /// one byte.
        /// </summary>
        private static byte[] BuildTimestampRequest(byte[] digest)
        {
            byte[] algorithm = new byte[]
            {
                48, 13, 6, 9, 96, 134, 72, 1, 101, 3, 4, 2, 1, 5, 0
            };
            byte[] hashedMessage = Concat(new byte[]
            {
                4, 32
            }, digest);
            byte[] messageImprint = WrapSequence(Concat(algorithm, hashedMessage));
            byte[] version = new byte[]
            {
                2, 1, 1
            };
            // The nonce is the eight bytes of the current UTC tick count in BitConverter's byte
            // order, so successive requests differ.
            byte[] nonce = Concat(new byte[]
            {
                2, 8
            }, BitConverter.GetBytes(DateTime.UtcNow.Ticks));
            byte[] certReq = new byte[]
            {
                1, 1, 255
            };
            return WrapSequence(Concat(version, Concat(messageImprint, Concat(nonce, certReq))));
        }

        private static bool TryParseResponseStatus(byte[] response, out string error)
        {
            // The generic error is set first so every early false return carries it; only the
            // status branch replaces it, and success clears it to null.
            error = StringTable.GetString(19299);
            // A response must open with a SEQUENCE, and fewer than 7 bytes cannot hold the two
            // SEQUENCE headers and the status.
            if (response == null || response.Length < 7 || response[0] != 48)
            {
                return false;
            }
            int offset = 0;
            int responseEnd;
            // The outer and inner SEQUENCE headers are consumed in turn; their end positions are
            // bounds-checked, and parsing continues from the first field inside.
            if (!TryEnterSequence(response, ref offset, out responseEnd))
            {
                return false;
            }
            int statusEnd;
            if (!TryEnterSequence(response, ref offset, out statusEnd))
            {
                return false;
            }
            // Tag 2 marks the INTEGER holding the status; any other tag, or running off the end,
            // counts as malformed.
            if (offset >= response.Length || response[offset] != 2)
            {
                return false;
            }
            int status = ReadInteger(response, ref offset);
            // Statuses 0 and 1 count as success, and anything else, including -1 when ReadInteger
            // cannot read a length, becomes the status text with the number. A body
            // 48,5,48,3,2,1,0 passes with status 0.
            if (status == 0 || status == 1)
            {
                error = null;
                return true;
            }
            error = StringTable.GetString(19400) + status.ToString() + StringTable.GetString(4761);
            return false;
        }

        /// <summary>
        /// Expects tag 48 at offset; on success offset points past the tag and length bytes, and
        /// end is offset + length, valid only within the array. For 48,3,... at offset 0, offset
        /// becomes 2 and end 5.
        /// </summary>
        private static bool TryEnterSequence(byte[] data, ref int offset, out int end)
        {
            end = 0;
            if (offset >= data.Length || data[offset] != 48)
            {
                return false;
            }
            offset++;
            int length;
            if (!TryReadLength(data, ref offset, out length))
            {
                return false;
            }
            end = offset + length;
            return end <= data.Length;
        }

        /// <summary>
        /// Assumes offset sits on a tag byte the caller already checked, reads the length, then
        /// folds the content bytes big-endian and leaves offset after the value: 2,2,1,0 yields
        /// 256. A failed or zero length returns -1.
        /// </summary>
        private static int ReadInteger(byte[] data, ref int offset)
        {
            offset++;
            int length;
            if (!TryReadLength(data, ref offset, out length) || length < 1)
            {
                return -1;
            }
            int value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            offset += length;
            return value;
        }

        /// <summary>
        /// Short form: a first byte below 128 is the length itself. Long form: its low seven bits
        /// count the following length bytes, limited to 1 to 4 and to what remains, so 130,1,44
        /// reads 1 * 256 + 44 = 300.
        /// </summary>
        private static bool TryReadLength(byte[] data, ref int offset, out int length)
        {
            length = 0;
            if (offset >= data.Length)
            {
                return false;
            }
            byte first = data[offset++];
            if ((first & 128) == 0)
            {
                length = first;
                return true;
            }
            int byteCount = first & 127;
            if (byteCount < 1 || byteCount > 4 || offset + byteCount > data.Length)
            {
                return false;
            }
            for (int i = 0; i < byteCount; i++)
            {
                length = (length << 8) | data[offset++];
            }
            return true;
        }

        private static byte[] WrapSequence(byte[] content)
        {
            return Concat(new byte[]
            {
                48
            }, Concat(EncodeLength(content.Length), content));
        }

        /// <summary>
        /// Short form below 128; otherwise 129 followed by one length byte, which covers lengths up
        /// to 255 only.
        /// </summary>
        private static byte[] EncodeLength(int length)
        {
            if (length < 128)
            {
                return new byte[]
                {
                    (byte)length
                };
            }
            return new byte[]
            {
                129,
                (byte)length
            };
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }
    }
}
