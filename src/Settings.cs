/*
 * Keeps local settings as indented JSON in settings.json under the roaming application-data
 * folder. Loading and saving swallow every error, so a missing or broken file gives defaults and a
 * failed save is silent. The token is stored only as Base64 DPAPI ciphertext bound to the current
 * Windows user, and GetToken returns null when it is absent or can't be decrypted. Property
 * setters change only memory, and SetToken does not save either; EnsureDeviceId and ClearSession
 * save themselves.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obravik
{
    /// <summary>로컬 설정 저장소. 토큰은 Windows DPAPI로 암호화해요.</summary>
    public sealed class Settings
    {
        public string MemberId { get; set; } = "";
        /// <summary>
        /// Base64 of the DPAPI ciphertext; this, not the plain token, is what gets serialized.
        /// </summary>
        public string TokenProtected { get; set; }
        public string ProfileJson { get; set; }
        public bool ConnectOnStart { get; set; }
        /// <summary>
        /// Closing to the tray is on unless the file says otherwise.
        /// </summary>
        public bool CloseToTray { get; set; } = true;

        /// <summary>이 PC 를 알아보는 고유 번호.</summary>
        public string DeviceId { get; set; } = "";

        public static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obravik");
        private static string FilePath => Path.Combine(Dir, "settings.json");

        /// <summary>
        /// Checks only that ciphertext is stored, not that it still decrypts.
        /// </summary>
        public bool LoggedIn => !string.IsNullOrEmpty(TokenProtected);

        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            }
            catch { }
            return new Settings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>이 PC 의 고유 번호. 없으면 만들어 저장해요. 한 번 만들면 바뀌지 않아요.</summary>
        public string EnsureDeviceId()
        {
            // Any id shorter than 16 characters, including the empty default, is replaced by a new
            // 36-character GUID and saved at once.
            if (DeviceId.Length < 16)
            {
                DeviceId = System.Guid.NewGuid().ToString();
                Save();
            }
            return DeviceId;
        }

        public void SetToken(string plain)
        {
            // Null or empty clears the stored token instead of encrypting it.
            if (string.IsNullOrEmpty(plain)) { TokenProtected = null; return; }
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            TokenProtected = Convert.ToBase64String(data);
        }

        public string GetToken()
        {
            if (string.IsNullOrEmpty(TokenProtected)) return null;
            try
            {
                // Ciphertext from another Windows user or machine, or corrupt Base64, throws; the
                // catch returns null, as for a missing token.
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(TokenProtected), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch { return null; }
        }

        public void ClearSession()
        {
            // Clears the token and the cached profile but keeps the member id, device id and
            // preferences.
            TokenProtected = null;
            ProfileJson = null;
            Save();
        }
    }
}
