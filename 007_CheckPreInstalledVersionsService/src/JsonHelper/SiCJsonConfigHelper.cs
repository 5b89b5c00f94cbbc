/*
 * Reads and writes the service's JSON configuration file and JSON log file with Newtonsoft.Json,
 * writing indented output. Each method catches I/O and JSON exceptions and passes only the message
 * to Logging.LogError. Callers therefore learn of a failure only through a null configuration or
 * an empty log list. WriteJsonLog builds on ReadJsonLogs: it loads the whole log array, changes it
 * in memory and rewrites the file.
 */
using Newtonsoft.Json;
using SharedUtility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CheckPreInstalledVersionsService.JsonHelper
{
    /// <summary>
    /// SiC Json temp state helper.
    /// </summary>

    public static class SiCJsonConfigHelper
    {
        /// <summary>
        /// Reads the json configuration.
        /// </summary>
        /// <returns>Configuration object.</returns>
        /// <param name="path">Path.</param>
        public static SiCConfigurationObject ReadJsonConfiguration(string path)
        {
            // Stays null when the file is missing or when reading or deserializing fails. Every
            // property of SiCConfigurationObject is Required.Always, so a file lacking any of them
            // throws inside the try and also yields null.
            SiCConfigurationObject configObject = null;

            if (File.Exists(path))
            {
                try
                {
                    string json = File.ReadAllText(path);
                    configObject = JsonConvert.DeserializeObject<SiCConfigurationObject>(json);
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex.Message);
                }
            }

            return configObject;
        }

        /// <summary>
        /// Writes the json configuration.
        /// </summary>
        /// <param name="configObject">Configuration object.</param>
        /// <param name="path">File path.</param>
        public static void WriteJsonConfiguration(SiCConfigurationObject configObject, string path)
        {
            var serializeSettings = new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
            };

            try
            {
                // Serialization is inside the try as well, so neither a serializer exception nor a
                // write exception reaches the caller.
                string json = JsonConvert.SerializeObject(configObject, serializeSettings);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Reads the json logs.
        /// </summary>
        /// <returns>Log list.</returns>
        /// <param name="path">Path.</param>
        public static List<SiCLogObject> ReadJsonLogs(string path)
        {
            // A missing or unreadable file gives an empty list. A file whose content deserializes
            // to null, such as the literal null, makes this method return null, which WriteJsonLog
            // guards against.
            List<SiCLogObject> logList = new List<SiCLogObject>();

            if (File.Exists(path))
            {
                try
                {
                    string json = File.ReadAllText(path);
                    logList = JsonConvert.DeserializeObject<List<SiCLogObject>>(json);
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex.Message);
                }
            }

            return logList;
        }

        /// <summary>
        /// Writes the json log.
        /// </summary>
        /// <param name="newLogObject">New log object.</param>
        /// <param name="path">Path.</param>
        public static void WriteJsonLog(SiCLogObject newLogObject, string path)
        {
            var logList = ReadJsonLogs(path);

            if (logList == null)
            {
                logList = new List<SiCLogObject>();
            }

            // Consecutive runs of the same service version share one entry. If the file holds
            // [{Version "1.0", Data [a]}] and the new object has Version "1.0" and Data [b], the
            // result is one entry with Data [a, b]. A new object with Version "1.1" becomes a
            // second entry instead.
            if (logList.Count > 0 && logList.Last().Version.Equals(newLogObject.Version))
            {
                logList.Last().Data.AddRange(newLogObject.Data);
            }
            else
            {
                logList.Add(newLogObject);
            }

            var serializeSettings = new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
            };

            string json = JsonConvert.SerializeObject(logList, serializeSettings);

            // The whole array is rewritten, not appended; only this write is guarded, and its
            // failure is logged.
            try
            {
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.Message);
            }
        }
    }
}
