/*
 * Splits an LDAP-style distinguished name into ordered attribute name/value pairs. It also defines
 * a login/password pair that compares by value, a settings holder for an import run, and an
 * exception type for connection failures.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Collections.Generic;

using NLog;

namespace ADImporter {
	public static class ActiveDirectoryUtils {
		

		/// <summary>
		/// Scans the input once. A '=' switches collection from the name buffer to the value
		/// buffer, and a ',' emits the current pair and resets both buffers. For example,
		/// "CN=Smith\, John,OU=Staff" gives (CN, "Smith\, John") and (OU, Staff). Spaces are kept
		/// as they are.
		/// </summary>
		public static List<KeyValuePair<string, string>> ParseDistinguishedName(string input) {
			int i = 0, j = 0, k = 0;
			char[] nameChars = new char[50];
			char[] valueChars = new char[200];
            bool inName = true;
            string name;
            string value;
			List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
			while (i < input.Length) {
				char c = input[i++];
				switch (c) {
				case '=':
					inName = false;
					break;
				case ',':
					inName = true;
                    name = new string(nameChars, 0, j);
					value = new string(valueChars, 0, k);
					ret.Add(new KeyValuePair<string, string>(name, value));
					j = k = 0;
					break;
				// Copies the backslash and the following character into the value together, so an
				// escaped ',' or '=' does not end the value.
				case '\\':
					valueChars[k++] = c;
					valueChars[k++] = input[i++];
					break;
				default:
					if (inName) {
						nameChars[j++] = c;
					} else {
						valueChars[k++] = c;
					}
					break;
				}
			}
            // The last component has no trailing comma, so it is emitted here. Empty input yields
            // a single pair of empty strings.
            name = new string(nameChars, 0, j);
            value = new string(valueChars, 0, k);
            ret.Add(new KeyValuePair<string, string>(name, value));
            return ret;
		}

		

    }
	
	public class Credentials {
		public string Login { get; set; }
		public string Password { get; set; }
		
		/// <summary>
		/// Hashes both fields, matching the fields Equals compares, so equal credentials give equal
		/// hashes.
		/// </summary>
		public override int GetHashCode() {
			return ((Login ?? String.Empty).GetHashCode() * (Password ?? String.Empty).GetHashCode());
		}

		public override bool Equals(Object obj)  {
			if (obj == null)
				return false;

			bool retval = false;
			Credentials compareObj = obj as Credentials;
			if (compareObj != null) {
				retval = compareObj.Login==this.Login && compareObj.Password==this.Password;
			}
			return retval;
		}		

		public static bool operator == (Credentials r1, Credentials r2) {
			// Calls Object.Equals with null rather than using ==, which would recurse into this
			// operator. Two nulls are equal, and a null left side never throws.
			return (Object.Equals(r1, null) && Object.Equals(r2, null)) || (!Object.Equals(r1, null) && r1.Equals(r2));
		}

		public static bool operator != (Credentials r1, Credentials r2) {
			return !(r1 == r2);
		}

		public System.Net.NetworkCredential ToNetworkCredential() {
			return new System.Net.NetworkCredential(this.Login, this.Password);
		}
	}

	public class AdConfig {
		public string Domain { get; set; }
		public string Directory { get; set; }
		public string Filter { get; set; }
		public string UsernamePrefix { get; set; }
		public Credentials CredentialsAD { get; set; }
		public Credentials CredentialsC { get; set; }
		public string DepartmentAttribute { get; set; }
		public string PinAttribute { get; set; }
		public string IdentificationCode { get; set; }
        public bool SendPassword { get; set; }
        public bool DeleteUsers { get; set; }
        public bool MergeAccounts { get; set; }
	}
	
	public class ConnectionException : Exception {
		public ConnectionException(string msg, Exception source) : base(msg, source) {}
		public ConnectionException(string msg) : base(msg) {}
	}
}
