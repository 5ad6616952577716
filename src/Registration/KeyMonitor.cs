/*
 * Makes and checks keys shaped as four dash-separated groups of five characters plus a
 * five-character check group. GenerateKey draws the twenty characters from a Random seeded by the
 * current time. Both methods then compute the check group the same way. That value is the sum of
 * the name's bytes times the absolute value of a signed sum of the key characters, with JSDEU
 * appended and cut to five characters. AuthKey recomputes this from the first four groups and
 * compares.
 */
using System;


namespace ValleTra.Registration {
	/// <summary>
	/// A key generate/authentication class.
	/// </summary>
	internal class KeyMonitor {
		/// <summary>
		/// For a byte without the high bit, the unsigned subtraction makes any byte below 'A' wrap
		/// to a large number. So the result is true only for the twelve codes starting at 'A': 'C'
		/// gives 2 and true, 'a' gives 32 and false.
		/// </summary>
		private static bool GetPlusMinus(byte chr) {
			uint n = (uint)chr;
			if ((chr & 0x80) == 0x80) {
				if (n < 0x80)
					return true;
				else
					return false;
			} else {
				if (n - (uint)'A' < 12)
					return true;
				else
					return false;
			}
		}
		/// <summary>
		/// Generates a new randomic key.
		/// </summary>
		/// <param name="appName">application name</param>
		/// <returns>generated key</returns>
		public static string GenerateKey(string appName) {
			Int64 ch = 0;
			Int64 keyChr = 0;

			if (appName == string.Empty)
				throw new Exception("empty input encounterred");

            string rtnk;
            int i;

            byte[] name = System.Text.Encoding.Unicode.GetBytes(appName);
			for (i = 0; i < name.GetLength(0); i++) {
				ch += (int)name[i];
			}
			DateTime dt = DateTime.Now;
			// The seed is the square root of the bitwise AND of six date and time fields, so many
			// moments share a seed.
			int RndNum = ((int)Math.Sqrt(dt.Day & dt.Month & dt.Year & dt.Hour & dt.Minute & dt.Second));
			Random rnd = new Random(RndNum);
			// Discards a time-dependent number of draws before the key characters are taken.
			for (i = 0; i < ((RndNum + DateTime.Now.Minute) & DateTime.Now.Second); i++)
				rnd.NextDouble();

			rtnk = "";
			// Twenty characters with a dash after every fifth give 24 characters ending in a dash,
			// the same string AuthKey rebuilds.
			for (i = 0; i < 20; i++) {
				if (rnd.NextDouble() < 0.5) {
					rtnk += (char)rnd.Next((int)'A', (int)'A' + 25);
				} else {
					rtnk += (char)rnd.Next((int)'0', (int)'9');
				}
				if ((i + 1) % 5 == 0) {
					rtnk += "-";
				}
			}

			// Where a name byte exists, GetPlusMinus on that byte picks the sign. Beyond the name,
			// positions with even i are added and odd i subtracted.
			for (i = 0; i < rtnk.Length; i++) {
				if (i < name.GetLength(0)) {
					if (!GetPlusMinus(name[i])) {
						keyChr += (int)rtnk[i];
					} else {
						keyChr -= (int)rtnk[i];
					}
				} else {
					if ((i + 1) % 2 == 0) {
						keyChr -= (int)rtnk[i];
					} else {
						keyChr += (int)rtnk[i];
					}
				}
			}
			if (keyChr < 0)
				keyChr = -keyChr;
			// The appended text guarantees at least five characters; a product of 0 gives "0JSDE".
			string tchk = (ch * keyChr).ToString() + "JSDEU";
			rtnk += tchk.Substring(0, 5);
            return rtnk;
		}

		/// <summary>
		/// Authenticates supplied key, using app name information.
		/// </summary>
		/// <param name="key">key to authenticate</param>
		/// <param name="appName">application name</param>
		/// <returns> authentication status </returns>
		public static bool AuthKey(string key, string appName) {
			// Upper-casing lets lowercase letters in the entered key match.
			key = key.ToUpper();
            
			Int64 ch = 0;
			Int64 keyChr = 0;
			string[] parts=null;
			bool ans = false;

            int i;
            byte[] name = System.Text.Encoding.ASCII.GetBytes(appName);

            for (i=0;i<name.GetLength(0);i++) 
				ch += (int)name[i];

            // Splits into at most five parts, so any further dashes stay in the last part and make
            // the check fail.
            parts = key.Split(new char[] { '-' }, 5);

            if ( parts==null || (parts.GetLength(0) != (int)Math.Sqrt(25)))
                return false;

			// Rebuilds the first 24 characters with the trailing dash, so the signed sum covers
			// the same characters as in GenerateKey.
			string keyWoutCrc = parts[0] + "-" + parts[1] + "-" + parts[2] + "-" + parts[3] + "-";
			for (i = 0; i < keyWoutCrc.Length; i++) {
				if (i < name.GetLength(0)) {
					if (!GetPlusMinus(name[i])) {
						keyChr += (int)keyWoutCrc[i];
					} else {
						keyChr -= (int)keyWoutCrc[i];
					}
				} else {
					if ((i + 1) % 2 == 0) {
						keyChr -= (int)keyWoutCrc[i];
					} else {
						keyChr += (int)keyWoutCrc[i];
					}
				}
			}
			if (keyChr < 0)
				keyChr = -keyChr;

			string crc = parts[4];
			// The key passes only if the recomputed five characters equal the fifth group exactly.
			if (((ch * keyChr).ToString() + "JSDEU").Substring(0, 5).CompareTo(crc) == 0) {
				ans = true;
			} else {
				ans = false;
			}

			return ans;
		}
	}
}
