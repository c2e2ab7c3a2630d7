/*
 * Checks and stores license and trial data for a product against the identity of a SharePoint
 * farm. A serial is Base64 text that decodes to a lowercase hex SHA-1 hash, usually followed by an
 * underscore and a tick count. It is valid when hashing the farm's Id, salted with the product key
 * plus _key, reproduces that hash. Verified serials, trial end dates and the trial-extension flag
 * are string properties of the central administration web application, read and written under
 * elevated privileges, mostly keyed by the lowercased product Guid with suffixes "_d" and
 * "_dExtend". CheckActivationState combines these into OK, Trial or Expired, and many methods
 * catch their own exceptions and fall back to null, DateTime.MinValue, zero, false or Expired.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Cryptography;
using Microsoft.SharePoint.Utilities;

namespace CKEditorForSharePoint
{
    public class SecurityUtilities
    {
        /// <summary>
        /// Appended to the product key or assembly name to form the hash salt; a serial only
        /// verifies when it was generated with the same value, so changing it invalidates every
        /// stored serial.
        /// </summary>
        public static string _key = "BC921037-EE79-4f4e-95C7-046853742648";
        /// <summary>
        /// Cutoff used by GetExpirationStatus: a license whose embedded expiration is on or after
        /// this moment counts as OK.
        /// </summary>
        public static DateTime releaseDate = new DateTime(2010, 7, 5);

        #region Return HardwareKey unique for a SharePoint Farm

        /// <summary>
        /// Will return the Id of the local SharePoint Farm
        /// </summary>
        /// <returns></returns>
        private static string GetAddress()
        {
            string MAC_Address = null;
            try
            {
                SPFarm farm = SPFarm.Local;
                // "N" gives 32 hex digits with no hyphens; every hash in this class is computed
                // over exactly this form, so another format would stop all serials from verifying.
                MAC_Address = farm.Id.ToString("N");
            }
            catch (Exception ex)
            {
            }
            return MAC_Address;
        }

        private static string GetAddress(SPWeb web)
        {
            string MAC_Address = null;
            try
            {
                // A null web or any unavailable step in this chain throws inside the try, so the
                // method returns null.
                MAC_Address = web.Site.WebApplication.Farm.Id.ToString("N");
            }
            catch (Exception ex)
            {
            }
            return MAC_Address;
        }

        private static string GetAddress(string url)
        {
            string MAC_Address = null;
            try
            {
                // The SPSite is opened only to reach its farm and is disposed by the using block;
                // an unknown or malformed url throws inside the try and yields null.
                using (SPSite site = new SPSite(url))
                {
                    MAC_Address = site.WebApplication.Farm.Id.ToString("N");
                }
            }
            catch (Exception ex)
            {
            }
            return MAC_Address;
        }

        /// <summary>
        /// This is the hardware key that is presented to the client
        /// </summary>
        /// <returns>returns Base64 encoded value of the HardwareKey</returns>
        internal string ReturnHardwareKey()
        {
            // If the farm Id is null, Encode64 gets null and returns null, so callers may receive
            // null instead of a key.
            return Encode64(GetAddress());
        }

        #endregion



        #region Encryption for the key
        private static string Encode64(string input)
        {
            string encodedData = null;
            try
            {
                // Null input makes GetBytes throw, and the catch then returns null.
                encodedData = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(input));
                return encodedData;
            }
            catch (Exception e)
            {
                return encodedData;
            }
        }

        private static string Reverse64(string input)
        {
            string decodedData = null;
            try
            {
                // Text that is not valid Base64, or null, throws here and the method returns null;
                // callers treat that null as a rejected serial.
                decodedData = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(input));
                return decodedData;
            }
            catch (Exception e)
            {
                return decodedData;
            }
        }

        #endregion
        /// <summary>
        /// The password is hashed with this routine.
        /// </summary>
        /// <param name="input">The value to hash.</param>
        /// <param name="salt">The salt to use in the hashing.</param>
        /// <returns>The hashed password.</returns>
        private string GenerateHashString(string input, string salt)
        {
            byte[] data = Encoding.UTF8.GetBytes(input);
            byte[] salte = Encoding.UTF8.GetBytes(salt);
            // BitConverter gives upper-case pairs joined by hyphens; lowering and removing the
            // hyphens yields the 40-character lowercase hex form that serials carry.
            return BitConverter.ToString(ComputeHash(data, salte)).ToLowerInvariant().Replace("-", "");
        }


        /// <summary>
        /// This routine will take a "plaintext or clear" password and salt and then hash it and compare 
        /// it to the hash.  If a match, then true will be returned.
        /// </summary>
        /// <param name="data">Data to compare.</param>
        /// <param name="hash">Password hash as lowercase hex.</param>
        /// <param name="salt">Password salt.</param>
        /// <returns>true if both hashes match else false</returns>
        private bool VerifyHashString(string data, string hash, string salt)
        {
            byte[] dataByte = Encoding.UTF8.GetBytes(data);
            byte[] saltByte = Encoding.UTF8.GetBytes(salt);

            return VerifyHash(dataByte, hash, saltByte);
        }

        private bool VerifyHash(byte[] data, string hash, byte[] salt)
        {
            // Hash the input.
            byte[] newHash = ComputeHash(data, salt);
            // A 20-byte SHA-1 digest prints as 59 characters like "AB-CD-…" and becomes 40 once
            // the hyphens are removed, matching a serial's hash part.
            string compareHash = BitConverter.ToString(newHash).ToLowerInvariant().Replace("-", "");
            // if hash and compareHash are of different lengths return false
            if (hash.Length != compareHash.Length)
            {
                return false;
            }

            // Compare the hash calculated with the stored value.
            if (string.Compare(hash, compareHash, true, System.Globalization.CultureInfo.InvariantCulture) != 0)
            {
                // Reached only when the strings differ even ignoring case; an upper-case hash in a
                // serial still passes this comparison.
                return false;
            }
            return true;
        }

        /// <summary>Calculate the hash of a byte array</summary>
        /// <param name="input">Data to hash</param>
        /// <param name="salt">Salt</param>
        /// <returns>Calculated SHA1 hash of the data with the salt appended to the end
        /// of the buffer to hash</returns>
        private byte[] ComputeHash(byte[] input, byte[] salt)
        {
            // Calculate the hash
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            // The salt goes after the input: with a 3-byte input and a 2-byte salt the buffer is 5
            // bytes and the salt starts at index 3. Swapping the order would change every hash.
            byte[] buffer = new byte[input.Length + salt.Length];
            Array.Copy(input, buffer, input.Length);
            Array.Copy(salt, 0, buffer, input.Length, salt.Length);
            return sha1.ComputeHash(buffer);
        }

        /// <summary>Verification the instance that has been registered on the Master Farm</summary>
        /// <param name="web">Object of type SPWeb with Master Farm</param>
        /// <param name="assemblyName">The Assembly Id that will be passed</param>
        /// <returns>True if the status is Verification else False</returns>
        private bool VerifyKeyOnLoad(SPWeb web, string assemblyName)
        {
            // Read by assemblyName, and unlike the Guid overload the decoded value is compared
            // whole, so it must hold only the hash with no date part; a missing entry or invalid
            // Base64 gives null.
            string masterkey = Reverse64(ReadFromBag(web, assemblyName));
            if (masterkey == null)
            {
                return false;
            }
            else
            {

                // Hashes the local farm Id rather than the farm of web; if that Id is null,
                // GetBytes throws and the exception reaches the caller.
                if (VerifyHashString(GetAddress(), masterkey, assemblyName + _key))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        private bool VerifyKeyOnLoad(SPWeb web, Guid productKey)
        {
            // Serials are stored under the product Guid in lowercase hyphenated "D" form, the key
            // VerifyKeyOnSave uses when given a Guid in that form.
            string masterkey = ReadFromBag(web, productKey.ToString("D").ToLowerInvariant());
            if (string.IsNullOrEmpty(masterkey))
                return false;
            masterkey = Reverse64(masterkey);
            // The decoded serial must be exactly "hash_ticks"; one with no underscore or with more
            // than one is rejected.
            string[] masterkeyPack = masterkey.Split(new string[] { "_" }, StringSplitOptions.None);
            if (masterkeyPack.Length != 2)
                return false;
            masterkey = masterkeyPack[0];
            DateTime dt = DateTime.MinValue;
            try
            {
                // The tick count is parsed as a double and truncated to long; text that doesn't
                // parse, or zero ticks, leaves MinValue and rejects the serial. The date's value
                // is judged later, in GetExpirationStatus.
                dt = new DateTime((long)Convert.ToDouble(masterkeyPack[1]));
            }
            catch { }
            if (dt == DateTime.MinValue)
                return false;

            // The salt joins the same lowercase Guid text with _key, so the hash depends on both
            // product and farm.
            string id = productKey.ToString("D").ToLowerInvariant() + _key;

            //If the masterkey is empty or null return false saying the user is trying with an old masterkey
            if (masterkey == null)
            {
                return false;
            }
            else
            {
                // Here the farm comes from web's site, whereas the assembly overload uses the
                // local farm.
                string sitekey = GetAddress(web);
                if (sitekey == null)
                    return false;

                if (VerifyHashString(sitekey, masterkey, id))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Checks a serial entered for productKey against the farm serving siteUrl and, on a match,
        /// stores the still-encoded serial so later loads find it. Only the text before the first
        /// underscore is compared; the date part is not checked here.
        /// </summary>
        public bool VerifyKeyOnSave(string siteUrl, string productKey, string serialNumber)
        {
            string masterkey = Reverse64(serialNumber);
            if (masterkey == null)
                return false;

            string[] masterkeyPack = masterkey.Split(new string[] { "_" }, StringSplitOptions.None);

            // A null id, from a site that can't be opened, makes GetBytes in VerifyHashString
            // throw, and that exception is not caught in this method.
            string id = GetAddress(siteUrl);
            string key = productKey.ToLowerInvariant() + _key;

            //Use SiteKey and MasterKey to verify the Key
            if (VerifyHashString(id, masterkeyPack[0], key))
            {
                // Saved with overwrite, so a new serial replaces an older one; the lowercased
                // productKey matches the load-time key only when productKey is a hyphenated Guid.
                if (SaveInBag(productKey.ToLowerInvariant(), serialNumber, true))
                    return true;
                else
                    return false;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Performs the same check as VerifyKeyOnSave but stores nothing, leaving the caller to act
        /// on a matching serial.
        /// </summary>
        public bool VerifyKeyToExtendLicenseOnSave(string siteUrl, string productKey, string serialNumber)
        {
            string masterkey = Reverse64(serialNumber);
            if (masterkey == null)
                return false;

            string[] masterkeyPack = masterkey.Split(new string[] { "_" }, StringSplitOptions.None);

            string id = GetAddress(siteUrl);
            string key = productKey.ToLowerInvariant() + _key;

            return VerifyHashString(id, masterkeyPack[0], key);
        }

        /// <summary>
        /// Trial means no valid serial but trial days remain; OK means a valid serial dated on or
        /// after releaseDate; Expired covers everything else.
        /// </summary>
        internal enum ActivationState { Trial, Expired, OK };

        internal ActivationState CheckActivationState(SPWeb web, Guid productId)
        {
            ActivationState activationState = ActivationState.Expired;
            try
            {
                if (VerifyKeyOnLoad(web, productId))
                {
                    return GetExpirationStatus(web, productId);
                }
                else
                {
                    // GetTrialInfo returns days left, so a trial ending today gives 0 and falls
                    // through to Expired, as does a missing trial date.
                    if (GetTrialInfo(web, productId) > 0)
                        return ActivationState.Trial;
                }
            }
            catch (Exception ex)
            {
            }
            // Also returned when anything above throws, such as ReadFromBag, which has no catch of
            // its own.
            return activationState;
        }

        internal string GetSerialNo(SPWeb web, Guid productId)
        {
            string serialNo = "";
            try
            {
                // Returns the stored Base64 serial unchanged; null when none was saved, and an
                // empty string only if reading threw.
                serialNo = ReadFromBag(web, productId.ToString("D").ToLowerInvariant());
            }
            catch (Exception ex)
            {
            }
            return serialNo;
        }

        #region mehods to set property in SPFarm
        internal int GetTrialInfo(SPWeb web, Guid productId)
        {
            try
            {
                // Whole days until the trial ends, negative once it has passed (e.g. -3 three days
                // after), and 0 when no trial date is stored.
                DateTime trialExpirationDate = GetTrialExpirationDate(web, productId);
                if (trialExpirationDate != DateTime.MinValue)
                    return GetDaysToExpiration(trialExpirationDate);
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

        internal DateTime GetTrialExpirationDate(SPWeb web, Guid productId)
        {
            DateTime expirationDate = DateTime.MinValue;
            try
            {

                string trialkey = productId.ToString("D").ToLowerInvariant() + "_d";
                string DateStr = ReadFromBag(web, trialkey);
                if (!string.IsNullOrEmpty(DateStr))
                {
                    // The value is Base64 of a date written with Convert.ToString under
                    // InvariantCulture, so it is parsed with the same culture; invalid Base64
                    // gives null, which Convert.ToDateTime turns into MinValue.
                    expirationDate = Convert.ToDateTime(Reverse64(DateStr), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
            }
            return expirationDate;
        }

        internal bool GetExtendTrialInfo(SPWeb web, Guid productId)
        {
            bool bExtend = false;
            try
            {
                string extendkey = productId.ToString("D").ToLowerInvariant() + "_dExtend";
                string expired = ReadFromBag(web, extendkey);
                if (!string.IsNullOrEmpty(expired))
                {
                    // ExtendExpirationDate stores true.ToString(), which is "True" and parses
                    // here; any other text throws and leaves false.
                    bExtend = Convert.ToBoolean(expired, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
            }
            return bExtend;
        }

        internal int GetExpirationInfo(SPWeb web, Guid productId)
        {
            try
            {
                // Days left on the expiration embedded in the serial, counted like GetTrialInfo; 0
                // when no date can be read.
                DateTime expirationDate = GetExpirationDate(web, productId);
                if (expirationDate != DateTime.MinValue)
                {
                    return GetDaysToExpiration(expirationDate);
                }
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

        internal DateTime GetExpirationDate(SPWeb web, Guid productId)
        {
            DateTime expirationDate = DateTime.MinValue;
            try
            {
                string serialNo = ReadFromBag(web, productId.ToString("D").ToLowerInvariant());
                if (!string.IsNullOrEmpty(serialNo))
                {
                    // If the stored text isn't Base64, Reverse64 returns null and Split throws,
                    // which the outer catch turns into MinValue.
                    serialNo = Reverse64(serialNo);
                    string[] licensePack = serialNo.Split(new string[] { "_" }, StringSplitOptions.None);
                    serialNo = licensePack[0];
                    try
                    {
                        // Unlike VerifyKeyOnLoad, exactly two parts aren't required: a missing
                        // second part throws IndexOutOfRangeException, caught here to leave
                        // MinValue, and extra parts are ignored.
                        expirationDate = new DateTime((long)Convert.ToDouble(licensePack[1]));
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
            }
            return expirationDate;
        }

        private ActivationState GetExpirationStatus(SPWeb web, Guid productId)
        {
            try
            {
                DateTime expirationDate = GetExpirationDate(web, productId);
                if (expirationDate != DateTime.MinValue)
                {
                    // Compared with releaseDate rather than the current date.
                    if (expirationDate >= releaseDate)
                        return ActivationState.OK;
                    return ActivationState.Expired;
                }
            }
            catch (Exception ex)
            {
            }
            return ActivationState.Expired;
        }

        private int GetDaysToExpiration(DateTime expirationDate)
        {
            DateTime currentDate = DateTime.Now;
            // Both dates are cut to midnight so whole calendar days are counted: 23:00 on one day
            // to 01:00 on the next gives 1, where the raw two-hour span would give 0.
            currentDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day);
            expirationDate = new DateTime(expirationDate.Year, expirationDate.Month, expirationDate.Day);
            return (expirationDate - currentDate).Days;
        }

        /// <summary>
        /// Stores the trial expiration date, one month from now, unless one is already stored
        /// </summary>
        /// <param name="productId"></param>
        internal bool SaveActivationDate(Guid productId)
        {
            bool result = false;
            try
            {
                string key = productId.ToString("D").ToLowerInvariant() + "_d";
                string activationdate = Convert.ToString(DateTime.Now.AddMonths(1), System.Globalization.CultureInfo.InvariantCulture);
                string data = Encode64(activationdate);
                // Overwrite is false, so only the first call sets the trial date; later calls
                // leave it and still return true, because SaveInBag reports success whenever
                // nothing throws.
                result = SaveInBag(key, data, false);
            }
            catch (Exception ex)
            {
            }
            return result;
        }

        internal bool ExtendExpirationDate(SPWeb web, Guid productId, int daysExtend)
        {
            DateTime currentDate = DateTime.Now;
            bool retVal = false;
            try
            {
                // Read encoded value from property bag
                string key = productId.ToString("D").ToLowerInvariant() + "_d";

                // Read existing key from property bag, exit procedure with a false
                // if it's not found.
                string encryptedvalue = ReadFromBag(web, key);
                // Only an existing trial can be extended; with no "_d" entry nothing is written
                // and false is returned.
                if (!string.IsNullOrEmpty(encryptedvalue))
                {
                    try
                    {
                        // The new end is counted from now, not from the stored date: daysExtend 10
                        // sets it ten days from today whatever was stored.
                        retVal = SaveInBag(key, Encode64(Convert.ToString(currentDate.AddDays(daysExtend), System.Globalization.CultureInfo.InvariantCulture)), true);
                        // Marks the trial as extended for GetExtendTrialInfo; the result of this
                        // save does not affect retVal.
                        SaveInBag(productId.ToString("D").ToLowerInvariant() + "_dExtend", true.ToString(), true);
                    }
                    catch
                    {
                        // Exit with false
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return retVal;
        }
        #endregion

        #region Methods for Property Bag
        private static bool SaveInBag(string key, string value, bool overwrite)
        {
            bool savedInBag = false;
            try
            {
                // Properties are kept on the central administration web application, so one value
                // serves the whole farm; the write runs with elevated privileges rather than the
                // current user's rights.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPAdministrationWebApplication webApp = SPWebService.AdministrationService.WebApplications.GetValue<SPAdministrationWebApplication>();

                    if (!webApp.Properties.ContainsKey(key))
                        webApp.Properties.Add(key, value);
                    else
                    {
                        // An existing key is replaced only when overwrite is true; otherwise the
                        // old value stays and the method still returns true.
                        if (overwrite)
                            webApp.Properties[key] = value;
                    }
                    webApp.Update();
                });
                savedInBag = true;
            }
            catch
            {
            }
            return savedInBag;
        }

        internal static bool DeletePropertyFromBag(string key)
        {
            bool savedInBag = false;
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPAdministrationWebApplication webApp = SPWebService.AdministrationService.WebApplications.GetValue<SPAdministrationWebApplication>();

                    if (webApp.Properties.ContainsKey(key))
                    {
                        webApp.Properties.Remove(key);
                    }
                    webApp.Update();
                });
                // True after a successful update even when the key was not present.
                savedInBag = true;
            }
            catch
            {
            }
            return savedInBag;
        }

        private static string ReadFromBag(SPWeb web, string key)
        {
            string result = null;
            // web is not used; every read goes to the central administration web application's
            // properties. Nothing is caught here, so failures reach the caller, and a missing key
            // returns null.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPAdministrationWebApplication webApp = SPWebService.AdministrationService.WebApplications.GetValue<SPAdministrationWebApplication>();
                if (webApp.Properties.ContainsKey(key))
                {
                    // The captured result is assigned inside the delegate, which
                    // RunWithElevatedPrivileges runs before it returns.
                    result = webApp.Properties[key].ToString();
                }
            });
            return result;
        }
        #endregion
    }
}
