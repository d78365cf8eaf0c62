/*
 * Keeps the remembered accounts as one XML array in a file under the user's application-data
 * folder. The whole file is read on each lookup and rewritten on each save. A missing file reads
 * as an empty array, so nothing has to be created before the first save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CalvoLio.libCalvoLio.Tools
{
    /// <summary>
    /// The saved accounts, default first, in an XML file in the user's application-data folder.
    /// </summary>
    public static class SavedAccountSettings
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(SavedAccount[]));

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoLio", "SavedAccounts.xml"); }
        }

        public static SavedAccount[] getAllSavedAccounts()
        {
            if (!File.Exists(FilePath))
                return new SavedAccount[0];
            using (var file = File.OpenRead(FilePath))
                return (SavedAccount[])serializer.Deserialize(file);
        }

        public static SavedAccount getSavedAccount(string email)
        {
            // Gives null when no record has that e-mail; the match is exact and case-sensitive.
            return Array.Find(getAllSavedAccounts(), account => account.email == email);
        }

        /// <summary>
        /// Replaces the record of the account's e-mail and puts the account first.
        /// </summary>
        public static void saveAsDefaultAccount(SavedAccount account)
        {
            var accounts = new List<SavedAccount>(getAllSavedAccounts());
            // Removes every record with this e-mail, so after the save it appears only once, at
            // the front.
            accounts.RemoveAll(saved => saved.email == account.email);
            accounts.Insert(0, account);
            // The folder may not exist before the first save, and File.Create would fail without
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var file = File.Create(FilePath))
                serializer.Serialize(file, accounts.ToArray());
        }
    }
}
