using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using GARDELIX;
using GARDELIX.Forms;
using GARDELIX.CryptoProviders.Common;
using System.Diagnostics;

namespace GARDELIX.Passwords
{
	// Password value container class
	//
	// Secures password values in memory with additional XOR using a random pad

	public class MaskedBuffer: IDisposable
	{
		private static readonly int PAD_SIZE = 256; // Padding size in bytes

		/// <summary>
		/// Between calls the data buffer holds the plaintext XORed with the pad. Every method that
		/// reads or writes it unmasks first and masks again in a finally block, so an exception
		/// still leaves it masked.
		/// </summary>
		private IntPtr data = System.IntPtr.Zero; // Pointer to the minimum pad-sized buffer
		private int dataSize = PAD_SIZE;
		private int dataLength = 0;	// Actual data length

		private IntPtr pad = System.IntPtr.Zero; // Pointer to the minimum pad-sized buffer

		private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create(); // Random collection generator

		// Fill a field with a random collection

		private static void FillRandom(IntPtr where, int size)
		{
			byte[] b = new byte[size];
			rng.GetBytes(b);
			for (int i = 0; i < size; i++) Marshal.WriteByte(where, i, b[i]);
		}

		// Check a password against a whitelist of trivial passwords

		public bool IsTrivial()
		{
			SHA256Managed sha256 = new SHA256Managed();
			byte[] text = Encoding.UTF8.GetBytes(CopyText());
			// The list is searched for the converted SHA-256 digest of the UTF-8 text, not for the
			// text itself.
			string digest = Utils.ByteArrayToString(sha256.ComputeHash(text));
			Random r = new Random();
			r.NextBytes(text);
			return S.LIST.TRIVIAL_PASSWORDS.Contains(digest);
		}
		
		// Constructor

		public MaskedBuffer()
		{
			pad = Marshal.AllocHGlobal(dataSize);
			data = Marshal.AllocHGlobal(dataSize);
			FillRandom(pad, PAD_SIZE);
			// Both buffers start as random bytes, so the unused tail past dataLength is never
			// zeros.
			FillRandom(data, PAD_SIZE);
		}

		// Masks the pad in the data field

		public void Mask()
		{
			// All dataSize bytes are toggled, not only dataLength, so the whole buffer stays
			// consistent with the pad.
			for (int i = 0; i < dataSize; i++)
			{
				Marshal.WriteByte(data,i,(byte)(Marshal.ReadByte(data,i) ^ Marshal.ReadByte(pad,i)));
			}
		}

		// Unmasks the pad

		public void Unmask()
		{
			// XOR with the same pad twice restores the original bytes, so unmasking is the same
			// operation as masking. Two calls in a row cancel out.
			Mask();
		}
		
		// Constructor from C-string

		public MaskedBuffer(IntPtr buf):this()
		{
			// Bytes are copied up to the first zero, and the zero itself is not stored. Expand
			// runs before the zero check, so a 256-byte string grows the buffer to 512.
			Unmask();
			try
			{
				int ptr = 0;
				while (true)
				{
					Expand(1);
					byte b = Marshal.ReadByte(buf, ptr);
					if (b == 0) break;
					Marshal.WriteByte(data, dataLength, b);
					ptr++;
					dataLength++;
				}
			}
			finally
			{
				Mask();
			}
		}


		// Constructor from len-string

		public MaskedBuffer(IntPtr buf, int len):this()
		{
			Unmask();
			try
			{
				// Exactly len bytes are copied, and no terminator is expected in buf.
				Expand(len);
				for (int i = 0; i < len; i++) Marshal.WriteByte(data, dataLength + i, Marshal.ReadByte(buf, i));
				dataLength += len;
			}
			finally
			{
				Mask();
			}
		}

		// Dispose

		private bool disposed = false;

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Both buffers are overwritten with random bytes before being freed. The finalizer
			// takes the same path when Dispose was never called.
			if (!disposed)
			{
				if (disposing)
				{
					// Code for disposing managed resources
				}
				// Code for disposing unmanaged resources
				FillRandom(pad, dataSize);
				Marshal.FreeHGlobal(pad);
				FillRandom(data, dataSize);
				Marshal.FreeHGlobal(data);
				pad = IntPtr.Zero;
				data = IntPtr.Zero;
				disposed = true;
			}
		}

		~MaskedBuffer()
		{
			Dispose(false);
		}

		// Expand

		private void Expand(int len)
		{
			// A new size rounds up to a whole number of PAD_SIZE chunks. For example, dataLength
			// 250 plus len 10 gives 260, which becomes 512.
			if (dataLength + len > dataSize)
			{
				// New size in PAD_SIZE chunks
				int newSize = ((dataLength + len + PAD_SIZE - 1) / PAD_SIZE) * PAD_SIZE;

				// Allocate a buffer
				IntPtr newBuffer = Marshal.AllocHGlobal(newSize);

				// Fill with a random collection
				FillRandom(newBuffer, newSize);

				// Copy the masked data
				for (int i = 0; i < dataLength; i++) Marshal.WriteByte(newBuffer, i, Marshal.ReadByte(data, i));

				// Secure-free the old buffer.
				FillRandom(data, dataSize);
				Marshal.FreeHGlobal(data);

				// Replace the pad with one of the new size
				IntPtr newPad = Marshal.AllocHGlobal(newSize);
				// Replacing the pad only works because every caller unmasks before calling Expand.
				// The bytes copied above are plaintext, and the caller's finally masks them with
				// this new pad.
				FillRandom(newPad, newSize);
				FillRandom(pad, dataSize);
				Marshal.FreeHGlobal(pad);
				pad = newPad;
		
				// Save a pointer
				data = newBuffer;
				dataSize = newSize;
			}
		}


		// Append a byte

		public void Append(byte b)
		{
			Unmask();
			try
			{
				Expand(1);
				Marshal.WriteByte(data, dataLength, b);
				dataLength++;
			}
			finally
			{
				Mask();
			}
		}

		// Append up to MaxLength of other

		public void Append(MaskedBuffer other, int MaxLength)
		{
			Unmask();
			try
			{
				other.Unmask();
				try
				{
					// At most MaxLength bytes are taken. For example, other holding 10 bytes with
					// MaxLength 4 appends 4.
					int len = (MaxLength > other.dataLength) ? other.dataLength : MaxLength;
					Expand(len);
					for (int i = 0; i < len; i++)
					{
						Marshal.WriteByte(data, dataLength, Marshal.ReadByte(other.data, i));
						dataLength++;
					}
				}
				finally
				{
					other.Mask();
				}
			}
			finally
			{
				Mask();
			}
		}

		// Remove count characters from the end

		public void Remove(int count = 0)
		{
			// A count larger than the length throws, and a count of 0 removes everything. The
			// removed bytes are overwritten with random data before the length shrinks, so length
			// 5 with Remove(2) leaves 3.
			if (count > dataLength) throw new System.Exception("invalid data length");
			if (count == 0) count = dataLength;
			if (count > 0)
			{
				Unmask();
				try
				{
					// Secure-erase the data

					byte[] b = new byte[count];
					rng.GetBytes(b);
					for (int i = 0; i < count; i++) Marshal.WriteByte(data, dataLength - count + i, b[i]);
					dataLength -= count;
				}
				finally
				{
					Mask();
				}
			}
		}

		// Return an empty flag

		public bool isEmpty {
			get {
				return (dataLength == 0);
			}
		}
		
		
		// String comparison of two buffers

		public bool Compare(MaskedBuffer other)
		{
			// A null or a different length returns false without unmasking either buffer. The
			// early return inside the loop still re-masks both through the finally blocks.
			if (other == null || dataLength != other.dataLength) return false;
		
			Unmask();
			try
			{
				other.Unmask();
				try
				{
					for (int i = 0; i < dataLength; i++) if (Marshal.ReadByte(data, i) != Marshal.ReadByte(other.data, i)) return false;
				}
				finally
				{
					other.Mask();
				}
			}
			finally
			{
				Mask();
			}
			return true;
		}

		// Make a copy

		public MaskedBuffer Copy()
		{
			MaskedBuffer copy = null;
			Unmask();
			try
			{
				// The new instance copies the plaintext and masks it with its own fresh pad.
				copy = new MaskedBuffer(data, dataLength);
			}
			finally
			{
				Mask();
			}
			return copy;
		}
		
		// Copy the text from the encrypted data

		public string CopyText()
		{
			StringBuilder sb = new StringBuilder();
			Unmask();
			try
			{
				// Each byte becomes one char, so bytes above 127 map to U+0080 through U+00FF
				// instead of being decoded as UTF-8.
				for (int i = 0; i < dataLength; i++) sb.Append((char)Marshal.ReadByte(data, i));
			}
			finally
			{
				Mask();
			}
			return sb.ToString();
		}
		
		// Copy to target

		public void CopyTo(IntPtr dest, int destSize)
		{
			Unmask();
			try
			{
				// Copies min(destSize, dataLength) bytes and writes no terminator.
				for (int i = 0; i < Math.Min(destSize, dataLength); i++) Marshal.WriteByte(dest, i, Marshal.ReadByte(data, i));
			}
			finally
			{
				Mask();
			}
		}

		// Return a length

		public int Length()
		{
			return dataLength;
		}
		
		// Capture the data from the clipboard

		public static MaskedBuffer CaptureClipboard()
		{
			IntPtr value = IntPtr.Zero;
			MaskedBuffer b = null;
			if (WindowsAPI.OpenClipboard(IntPtr.Zero))
			{
				if (WindowsAPI.IsClipboardFormatAvailable(WindowsAPI.CF_TEXT))
				{
					value = WindowsAPI.GetClipboardData(WindowsAPI.CF_TEXT);
					if (value != IntPtr.Zero)
					{
						IntPtr buffer = WindowsAPI.GlobalLock(value);
						// Only CF_TEXT is read, up to its zero byte. The clipboard bytes just read
						// are then overwritten with random data, so the text does not stay there
						// in readable form.
						b = new MaskedBuffer(buffer);
						FillRandom(buffer, b.dataLength);
						WindowsAPI.GlobalUnlock(buffer);
					}
				}
				WindowsAPI.CloseClipboard();
			}
			// Returns null when the clipboard cannot be opened or holds no text.
			return b;
		}

		// Destroy arbitrary buffer

		public static void Destroy(IntPtr pointer, int size)
		{
			// The pointer must come from AllocHGlobal, because it is released with FreeHGlobal.
			FillRandom(pointer, size);
			Marshal.FreeHGlobal(pointer);
		}
    }

    // Authentication cache

    public class PasswordCache
    {
        // Authentication cache

        private Dictionary<string, PasswordCacheEntry> cache;
        private object locker;
        
        // Constructor

        public PasswordCache()
        {
            cache  = new Dictionary<string, PasswordCacheEntry>();
            locker = new object();
        }
        
        // Search a password in cache

        public MaskedBuffer GetPassword(string UserId)
        {
            lock(locker)
            {
                PasswordCacheEntry entry;
                if (cache.TryGetValue(UserId, out entry))
                {
                    // Returns a copy of the entry's buffer, so that an eviction or expiry does not
                    // wipe it under the caller. The result is null when the user is absent or the
                    // entry is older than five minutes.
                    return entry.Password?.Copy();
                }
            }
            return null;
        }

        // Store a password in cache

        public void StorePassword(string UserId, MaskedBuffer Password)
        {
            lock(locker)
            {
                // When the same password is already stored, the existing entry and its timer are
                // kept. A different or expired one is evicted and wiped before the new entry is
                // added, because Compare(null) returns false.
                if (cache.ContainsKey(UserId))
                {
                    MaskedBuffer p = cache[UserId].Password;
                    if (!Password.Compare(p))
                    {
                        Evict(UserId);
                    }
                    else return;
                }
                cache.Add(UserId, new PasswordCacheEntry(Password));
            }
        }

        // Check a cache for expired entries

        public void CheckEntries()
        {
            lock(locker)
            {
                var toRemove = new List<string>();
                // Reading Password disposes an entry that is older than five minutes, so this pass
                // drops expired entries as well as already-empty ones.
                foreach (var a in cache) if (a.Value.Password == null) toRemove.Add(a.Key);
                foreach (var a in toRemove)
                {
                    cache.Remove(a);
                }
            }
        }

        // Evict a password from cache
        
        public void Evict(string UserId)
        {
            lock(locker)
            {
                if (cache.ContainsKey(UserId))
                {
                    cache[UserId].Kill();
                    cache.Remove(UserId);
                }
            }
        }
    }
    
    // Cache entry

    public class PasswordCacheEntry
    {
        // 5 minutes

        private const long PASSWORD_KEEP_TIME = 300000;
        
        private Stopwatch timer;
        private MaskedBuffer password;
        
        // Constructor

        public PasswordCacheEntry(MaskedBuffer Password)
        {
            // The entry keeps its own copy, so the caller can dispose the buffer it passed in.
            password = Password.Copy();
            timer = new Stopwatch();
            timer.Start();
        }
        
        // Password

        public MaskedBuffer Password
        {
            get
            {
                if (!timer.IsRunning || password == null) return null;
                // Expiry is checked only when Password is read. 300000 ms is 5 minutes.
                if (timer.ElapsedMilliseconds > PASSWORD_KEEP_TIME)
                {
                    timer.Stop();
                    if (password != null) password.Dispose();
                    password = null;
                }
                return password;
            }
        }
        
        // Kill password security

        public void Kill()
        {
            // Stopping the timer makes Password return null from now on.
            timer.Stop();
            if (password != null) password.Dispose();
        }
    }
}
