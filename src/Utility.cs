/*
 * Collects stateless helpers used around copy tasks: a timestamp window filter, and mappings
 * between strings and the OperationType, TaskStatus and NotificationEventType enums. It also
 * formats byte counts and file rates as readable text, and builds relative and absolute paths for
 * file system and object paths. The MD5 helpers produce a plain digest of a file, a digest of one
 * byte range of a stream, or a composite digest that splits the stream into parts rounded up to 1
 * MiB, hashes each part in 64 KiB reads and then hashes the joined part digests. Hex and Base64
 * helpers turn digests into text and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using pdrcmd;

namespace pdrcmd
{
    class Utility
    {
        public Utility()
        {
        }

        /// <summary>
        /// Check timestamp of object is available to copy
        /// </summary>
        /// <param name="task"></param>
        /// <param name="objectTimeStamp"></param>
        /// <returns></returns>
        public bool CheckObjectTimeStamp(TaskConfiguration task, DateTime objectTimeStamp)
        {
            // Both bounds are inclusive and a null bound is not checked. With a minimum of T1 and
            // a maximum of T2, a time equal to T2 passes and any later time fails.
            bool bRetVal = true;
            
            if (task.MinTimeStamp != null)
            {
                if (objectTimeStamp < task.MinTimeStamp)
                {
                    bRetVal = false;
                }
            }
            if (bRetVal)
            {
                if (task.MaxTimeStamp != null)
                {
                    if (objectTimeStamp > task.MaxTimeStamp)
                    {
                        bRetVal = false;
                    }
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Map incoming operation type (string) to OperationType enumeration.
        /// </summary>
        /// <param name="operationTypeStr"></param>
        /// <returns>OperationType</returns>
        public OperationType MapStringToOperationType(string operationTypeStr)
        {
            OperationType mappedOperationType = OperationType.COPY;
            // Matching ignores case through ToLower, so "Copy" maps to COPY. Any unrecognized text
            // falls back to SHOW, and a null string throws before the switch.
            switch (operationTypeStr.ToLower())
            {
                case "copy":
                    mappedOperationType = OperationType.COPY;
                    break;
                case "retry":
                    mappedOperationType = OperationType.RETRY;
                    break;
                case "protocol":
                    mappedOperationType = OperationType.PROTOCOL;
                    break;
                case "verify":
                    mappedOperationType = OperationType.VERIFY;
                    break;
                case "replicate":
                    mappedOperationType = OperationType.REPLICATE;
                    break;
                case "show":
                    mappedOperationType = OperationType.SHOW;
                    break;
                default:
                    mappedOperationType = OperationType.SHOW;
                    break;
            }

            return mappedOperationType;
        }

        /// <summary>
        /// Map operation type (enumeration) to human-readable string.
        /// </summary>
        /// <param name="operation"></param>
        /// <returns></returns>
        public string MapOperationTypeToString(OperationType operation)
        {
            string operationStr = string.Empty;
            // UNKNOWN and any value without a case of its own map to "unknown".
            switch (operation)
            {
                case OperationType.COPY:
                    operationStr = "copy";
                    break;
                case OperationType.PROTOCOL:
                    operationStr = "protocol";
                    break;
                case OperationType.RETRY:
                    operationStr = "retry";
                    break;
                case OperationType.SHOW:
                    operationStr = "show";
                    break;
                case OperationType.VERIFY:
                    operationStr = "verify";
                    break;
                case OperationType.REPLICATE:
                    operationStr = "replicate";
                    break;
                case OperationType.UNKNOWN:
                default:
                    operationStr = "unknown";
                    break;
            }

            return operationStr;
        }

        public string GetScaledBytesString(ulong bytes, bool bNeedPerSecond=false)
        {
            string retVal = string.Empty;
            // Zero is handled up front because Math.Log of 0 is negative infinity and could not
            // pick a unit.
            if (bytes == 0)
            {
                if (bNeedPerSecond)
                {
                    retVal = "0 Byte/s";
                }
                else
                {
                    retVal = "0 Byte";
                }
                return retVal;
            }

            // define unit byte list
            string[] unitBytes = { "Byte", "KByte", "MByte", "GByte", "TByte", "PByte", "EByte" };
            // The unit index is the floor of log base 1024 of bytes. For 1536 bytes the log is
            // 1.06, giving index 1, and 1536 / 1024 = 1.5, so the result is "1.5 KByte". The
            // largest ulong gives index 6, the last table entry, so every input has a unit.
            int index = Convert.ToInt32(Math.Floor(Math.Log(System.Convert.ToDouble(bytes), 1024)));
            // Rounds to two decimals; ToString uses the current culture, so the decimal separator
            // can vary.
            double amountBytes = Math.Round(bytes / Math.Pow(1024, index), 2);

            if (bNeedPerSecond)
            {
                retVal = amountBytes.ToString() + " " + unitBytes[index].ToString() + "/s";
            }
            else
            {
                retVal = amountBytes.ToString() + " " + unitBytes[index].ToString();
            }
            return retVal;
        }

        public string GetFilesPerSecondString(double filesPerSec)
        {
            string retVal = string.Empty;
            // Rates below one keep two decimals and larger rates are truncated: 0.456 gives "0.46
            // Files/s" and 12.9 gives "12 Files/s".
            if (filesPerSec < 1)
            {
                retVal = Math.Round(filesPerSec, 2).ToString() + " Files/s";
            }
            else
            {
                retVal = Math.Floor(filesPerSec).ToString() + " Files/s";
            }
            return retVal;
        }


        public string MapTaskStatusToDetailText(TaskStatus status)
        {
            // Statuses without a case return the empty string.
            string statusText = string.Empty;
            switch (status)
            {
                case TaskStatus.PENDING:
                    statusText = "Pending. Copy has not been executed or failed.";
                    break;
                case TaskStatus.FAILED:
                    statusText = "Completed with failures. Run retry.";
                    break;
                case TaskStatus.COMPLETED:
                    statusText = "Completed successfully.";
                    break;
                default:
                    break;
            }
            return statusText;
        }
        
        public string GetS3CompatibleRelativePath(string relativeTo, string path)
        {
            string retVal = string.Empty;

            // Uses a plain prefix test. With relativeTo "bucket/dir" and path
            // "bucket/dir/a/b.txt", the result after trimming the leading slash is "a/b.txt", and
            // a path equal to the prefix gives "". A path outside the prefix throws.
            if (path.StartsWith(relativeTo))
            {
                retVal = path.Substring(relativeTo.Length);
                retVal = retVal.TrimStart('/');
            }
            else
            {
                throw new Exception("Something goes wrong while getting relative path.");
            }
            return retVal;
        }

        public string GetHexString(byte[] hash)
        {
            return ToHexString(hash);
        }

        public string GetBase64String(byte[] hash)
        {
            return Convert.ToBase64String(hash);
        }

        public byte[] GetHashFromFile(string filePath, int partCount=0)
        {
            // A partCount of 0 gives a single MD5 over the whole file; any other count gives the
            // composite per-part hash from GetHashFromStream.
            byte[] hash;
            //Random Access was not consider. It doesn't work if object is configured to have default encryption
            if (partCount == 0)
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = System.IO.File.OpenRead(filePath))
                    {
                        hash = md5.ComputeHash(stream);
                    }
                }
            }
            else
            {
                using (var stream = System.IO.File.OpenRead(filePath))
                {
                    hash = GetHashFromStream(stream, partCount);
                }
            }
            return hash;
        }

        public byte[] GetPartHashFromFileStream(Stream inputStream, long startOffset, long partSize)
        {
            // Hashes partSize bytes starting at startOffset in reads of up to 64 KiB, then sets
            // Position back to startOffset so the caller can reread the same range. For example, a
            // partSize of 150000 is 2 full blocks plus 18928 bytes, so loopCount is 3 and the last
            // read is 18928 bytes, passed to TransformFinalBlock.
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                inputStream.Position = startOffset;
                
                // The reader is not disposed, so the caller's stream stays open.
                BinaryReader reader = new BinaryReader(inputStream);

                MD5 partHash = new MD5CryptoServiceProvider();

                int loopCount = (int)(partSize / 65536);

                //Add an extra block where there is a remaining piece
                if (partSize % 65536 != 0)
                {
                    loopCount++;
                }

                long remainingSize = 0;
                int loadingSize = 65536;

                for (int idx = 0; idx < loopCount; idx++)
                {
                    //For the last part
                    if (remainingSize + loadingSize > partSize)
                    {
                        loadingSize = (int)(partSize - remainingSize);
                    }

                    byte[] lhBytes = reader.ReadBytes(loadingSize);

                    // Every read except the last feeds TransformBlock. The last goes to
                    // TransformFinalBlock, which completes the digest that Hash then returns.
                    if (idx != (loopCount - 1))
                    {
                        partHash.TransformBlock(lhBytes, 0, loadingSize, null, 0);
                    }
                    else
                    {
                        partHash.TransformFinalBlock(lhBytes, 0, loadingSize);
                    }
                    remainingSize += loadingSize;
                }

                hash = partHash.Hash;
                inputStream.Position = startOffset;
            }
            return hash;
        }

        public byte[] GetPartHashFromStream(Stream inputStream, long startOffset, long partSize)
        {
            // Gives the same digest for the same range as GetPartHashFromFileStream, but reads the
            // whole range into one array. The (int) cast means partSize must fit in an int, and
            // the whole part is held in memory at once.
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                inputStream.Position = startOffset;

                hash = md5.ComputeHash(new BinaryReader(inputStream).ReadBytes((int)partSize));
                inputStream.Position = startOffset;
            }
            return hash;
        }

        public byte[] GetHashFromStream(Stream inputStream, int partCount)
        {
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                long fileSize = inputStream.Length;

                // For example, a 10,000,000-byte stream with partCount 3 gives 3,333,333, which
                // rounds up to 4,194,304 (4 MiB). The parts are then 4 MiB, 4 MiB and the
                // remaining 1,611,392 bytes.
                long partSize = fileSize / partCount;

                //Round part size up to a multiple of 1MB
                long remainingBytes = partSize % 1048576;

                if (remainingBytes != 0)
                {
                    partSize = partSize + 1048576 - remainingBytes;
                }

                long remainingSize = 0;

                IEnumerable<byte> partHashBytes = new byte[0];

                // Disposing this reader also disposes inputStream, so the stream is closed when
                // the method returns.
                using (BinaryReader reader = new BinaryReader(inputStream))
                {
                    // Stops after partCount parts or at the end of the stream, whichever comes
                    // first, so a rounded-up part size can yield fewer parts than requested.
                    for (int idx = 0; idx < partCount && remainingSize < inputStream.Length; idx++)
                    {
                        MD5 partHash = new MD5CryptoServiceProvider();

                        //For the last part
                        if (remainingSize + partSize > inputStream.Length)
                        {
                            partSize = inputStream.Length - remainingSize;
                        }

                        int loopCount = (int)(partSize / 65536);
                        
                        //Add an extra block where there is a remaining piece
                        if (partSize % 65536 != 0)
                        {
                            loopCount++;
                        }

                        long remainingPartSize = 0;

                        int loadingSize = 65536;

                        for (int jdx=0; jdx< loopCount; jdx++)
                        {
                            //For the last part
                            if (remainingPartSize + loadingSize > partSize)
                            {
                                loadingSize = (int)(partSize - remainingPartSize);
                            }

                            byte[] lhBytes = reader.ReadBytes(loadingSize);

                            if (jdx != (loopCount - 1))
                            {
                                partHash.TransformBlock(lhBytes, 0, loadingSize, null, 0);
                            }
                            else
                            {
                                partHash.TransformFinalBlock(lhBytes, 0, loadingSize);
                            }
                            remainingPartSize += loadingSize;
                        }

                        byte[] partHashBytesHex = partHash.Hash;

                        // Part digests are appended in order, 16 bytes each; the final hash is MD5
                        // over this concatenation, not over the file bytes.
                        partHashBytes = partHashBytes.Concat(partHashBytesHex);

                        remainingSize += partSize;
                    }
                }
                
                hash = md5.ComputeHash(partHashBytes.ToArray());
            }
            return hash;
        }

        private string ToHexString(byte[] bytes) 
        {
            // Two extra leading slots stay '\0' and are removed by Trim('\0'). Each byte fills the
            // two following slots, high nibble first; for example, 0x3F becomes '3','F', lowered
            // to "3f".
            char[] c = new char[bytes.Length * 2 + 2];
            for (int i = 0; i < bytes.Length; ++i) {
                c[2 * i + 2] = ToHexDigit(bytes[i] / 16);
                c[2 * i + 3] = ToHexDigit(bytes[i] % 16);
            }

            return new string(c).ToLower().Trim('\0');
            
        }

        private char ToHexDigit(int i) 
        {
            // Maps 0 to 9 onto '0' to '9' and 10 to 15 onto 'A' to 'F'; ToHexString lowercases the
            // result.
            if (i < 10)
                return (char) (i + '0');
            return (char) (i - 10 + 'A');
        }

        public byte[] ConvertHexStringToByteArray(string hexString)
        {
            // Each byte needs exactly two hex digits, so an odd length is rejected. For example,
            // "0aff" gives { 0x0A, 0xFF }, and a non-hex pair makes byte.Parse throw.
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "The binary key cannot have an odd number of digits: {0}", hexString));
            }

            byte[] HexAsBytes = new byte[hexString.Length / 2];
            for (int index = 0; index < HexAsBytes.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                HexAsBytes[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return HexAsBytes;
        }


        public string GetAbsoluteSrcPath(string srcPath, string relativePath, SystemType type)
        {
            string absolutePath = string.Empty;
            
            // File system sources use Path.Combine, which inserts the platform separator and
            // returns relativePath alone when it is rooted. Other sources are joined with '/', so
            // "bucket" and "a/b" give "bucket/a/b".
            if (type == SystemType.FILE_SYSTEM)
            {
                absolutePath = Path.Combine(srcPath, relativePath);
            }
            else
            {
                if (!string.IsNullOrEmpty(srcPath))
                {
                    absolutePath = srcPath + '/' + relativePath;
                }
                else
                {
                    // With no source prefix, an empty relative path becomes "/", so this branch
                    // never returns an empty string.
                    if (string.IsNullOrEmpty(relativePath))
                    {
                        absolutePath = "/";
                    }
                    else
                    {
                        absolutePath = relativePath;
                    }
                }
            }

            return absolutePath;
        }

        public string GetAbsoluteDestPath(string destPath, string relativePath, SystemType type)
        {
            string alignedRelativePath;
            // Where the directory separator is a backslash, file system relative paths have
            // backslashes turned into '/', so "dir\a.txt" with destPath "bucket" becomes
            // "bucket/dir/a.txt". Elsewhere the relative path is used as given.
            if (Path.DirectorySeparatorChar == '\\')
            {
                if (type == SystemType.FILE_SYSTEM)
                {
                    alignedRelativePath = relativePath.Replace('\\', '/');
                }
                else
                {
                    alignedRelativePath = relativePath;
                }
            }
            else
            {
                alignedRelativePath = relativePath;
            }

            string absolutePath;
            // The destination is always joined with '/', whatever the type; an empty destPath with
            // an empty relative path gives "/".
            if (!string.IsNullOrEmpty(destPath))
            {
                absolutePath = destPath + '/' + alignedRelativePath;
            }
            else
            {
                if (string.IsNullOrEmpty(alignedRelativePath))
                {
                    absolutePath = "/";
                }
                else
                {
                    absolutePath = alignedRelativePath;
                }
            }

            return absolutePath;
        }

     
        public NotificationEventType MapNotificationEventType(string eventType, NotificationDeviceType deviceType)
        {
            NotificationEventType eventTypeMapped = NotificationEventType.UNKNOWN;

            // Only write events become OBJECT_WRITE, and the listed delete, retention, legal hold
            // and read events become UNKNOWN. Any other event name for a handled device becomes
            // ERROR. An unhandled device type returns UNKNOWN without looking at eventType.
            // Matching ignores case through ToLower.
            if (deviceType == NotificationDeviceType.IBMCOS)
            {
                switch (eventType.ToLower())
                {
                    case "object:write":
                        eventTypeMapped = NotificationEventType.OBJECT_WRITE;
                        break;
                    case "object:delete":
                    case "object:createdeletemarker":
                    case "object:createdeletemarker:nullversiondeleted":
                        eventTypeMapped = NotificationEventType.UNKNOWN;
                        break;
                    default:
                        eventTypeMapped = NotificationEventType.ERROR;
                        break;
                }
            }
            else if (deviceType == NotificationDeviceType.MINIO)
            {
                // Put, post, copy and completed multipart upload events all count as writes here.
                switch (eventType.ToLower())
                {
                    case "s3:objectcreated:put":
                    case "s3:objectcreated:post":
                    case "s3:objectcreated:copy":
                    case "s3:objectcreated:completemultipartupload":
                        eventTypeMapped = NotificationEventType.OBJECT_WRITE;
                        break;
                    case "s3:objectcreated:putretention":
                    case "s3:objectaccessed:getretention":
                    case "s3:objectremoved:delete":
                    case "s3:objectaccessed:get":
                    case "s3:objectcreated:putlegalhold":
                    case "s3:objectaccessed:getlegalhold":
                    case "s3:objectaccessed:head":
                    case "s3:objectremoved:deletemarkercreated":
                        eventTypeMapped = NotificationEventType.UNKNOWN;
                        break;
                    default:
                        eventTypeMapped = NotificationEventType.ERROR;
                        break;
                }
            }
            return eventTypeMapped;
        }

    }
}
