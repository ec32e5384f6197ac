/*
 * Stores app configuration as string values in the application's isolated-storage settings
 * dictionary, keyed by the name of a Settings member or by a free-form string. Every write updates
 * an existing key or adds a new one, then persists at once with Save. Reads fall back to a
 * caller-supplied default when the key is absent. Reset writes default values for most settings,
 * and DeleteKeys removes every key that starts with a given prefix.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;

namespace SecurityToolkit
{
    public static class AppSettings
    {
        /// <summary>
        /// Member names become the storage keys through ToString, so renaming a member leaves any
        /// value saved under the old name unreachable through this enum.
        /// </summary>
        public enum Settings
        {
            TrialTest,
            MotionSensitivity,
            MotionThreshold,
            AudioThreshold,
            MinRecordTime_sec,
            MaxRecordTime_sec,
            DelayBetweenRec_sec,
            SaveAlarmPicture,
            SilenceThreshold,
            AlarmType,
            SkipSilence,
            AlarmDuration_sec,
            RecorderLastFileName,
            UserConfirmedIdleDetectionMode,
            SilentMode,
            NoWarnings,
            MaxFileNum, 
            MaxStorage_mb,
            ClickFeedback,
            AutoHide,
            FromTime,
            ToTime
        }

        /// <summary>
        /// Add is used only for a new key, since it throws when the key already exists. Save then
        /// writes the whole dictionary, so each call costs one storage write.
        /// </summary>
        public static void SaveSetting(AppSettings.Settings setting, string value)
        {
            IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
            if (appSettings.Contains(setting.ToString()))
            {
                appSettings[setting.ToString()] = value;
            } else {
                appSettings.Add(setting.ToString(), value);
            }
            appSettings.Save();
        }

        /// <summary>
        /// Same update-or-add-then-save path as the enum overload, for keys that are not Settings
        /// members.
        /// </summary>
        public static void SaveSetting(string key, string value)
        {
            IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
            if (appSettings.Contains(key))
            {
                appSettings[key] = value;
            } else {
                appSettings.Add(key, value);
            }
            appSettings.Save();
        }

        /// <summary>
        /// Returns the stored object's ToString, so a non-string value written elsewhere comes back
        /// as its text. A missing key gives defaultValue, which is empty unless one is passed.
        /// </summary>
        public static string GetSetting(Settings setting, string defaultValue = "")
        {
            IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
            if (appSettings.Contains(setting.ToString()))
            {
                return appSettings[setting.ToString()].ToString();
            }
            return defaultValue;
        }

        public static string GetSetting(string key, string defaultValue = "")
        {
            IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
            if (appSettings.Contains(key))
            {
                return appSettings[key].ToString();
            }
            return defaultValue;
        }

        /// <summary>
        /// Removing an entry while foreach walks the dictionary would break the enumeration, so
        /// after each removal the method restarts with a recursive call and returns. Only the
        /// innermost call, which finds no match, reaches Save. With n matching keys the recursion
        /// is n deep and the dictionary is scanned n+1 times. An empty prefix matches every key.
        /// </summary>
        public static void DeleteKeys(string startwith)
        {
            IsolatedStorageSettings appSettings = IsolatedStorageSettings.ApplicationSettings;
            foreach (KeyValuePair<string,object> item in appSettings)
            {
                if (item.Key.StartsWith(startwith))
                {
                    appSettings.Remove(item.Key);
                    DeleteKeys(startwith);
                    return;
                }
            }
            appSettings.Save();
        }

        /// <summary>
        /// Each line saves immediately, so the store is written once per setting. Times are kept as
        /// "HH:mm" text and on/off flags as "0" or "1".
        /// </summary>
        public static void Reset()
        {
            AppSettings.SaveSetting(Settings.AudioThreshold, "500");
            AppSettings.SaveSetting(Settings.MotionSensitivity, "50");
            AppSettings.SaveSetting(Settings.MotionThreshold, "5000");
            AppSettings.SaveSetting(Settings.SilenceThreshold, "100");
            AppSettings.SaveSetting(Settings.TrialTest, "0");
            AppSettings.SaveSetting(Settings.UserConfirmedIdleDetectionMode, "0");
            AppSettings.SaveSetting(Settings.SaveAlarmPicture, "0");
            AppSettings.SaveSetting(Settings.SilentMode, "0");
            AppSettings.SaveSetting(Settings.AutoHide, "1");
            AppSettings.SaveSetting(Settings.UserConfirmedIdleDetectionMode, "0");
            AppSettings.SaveSetting(Settings.NoWarnings, "0");
            AppSettings.SaveSetting(Settings.FromTime, "00:00");
            AppSettings.SaveSetting(Settings.ToTime, "00:00");
            AppSettings.SaveSetting(Settings.AlarmDuration_sec, "1");
            AppSettings.SaveSetting(Settings.AlarmType, "1");
            AppSettings.SaveSetting(Settings.DelayBetweenRec_sec, "10");
            AppSettings.SaveSetting(Settings.MinRecordTime_sec, "5");
            AppSettings.SaveSetting(Settings.MaxRecordTime_sec, "300");
            AppSettings.SaveSetting(Settings.MaxFileNum, "100");
            AppSettings.SaveSetting(Settings.MaxStorage_mb, "1000");
            AppSettings.SaveSetting(Settings.ClickFeedback, "1");
        }

    }
}
