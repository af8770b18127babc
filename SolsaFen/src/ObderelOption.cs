/*
 * Open must run first: it sets the key path, clears the defaults and creates the key under
 * HKEY_LOCAL_MACHINE, returning false when that fails. SetDefaultValue then registers fallbacks,
 * GetKey reads a value and falls back to them, and SetKey writes a value. Each call opens and
 * closes its own key handle.
 */
using System;
using System.Collections;
using Microsoft.Win32;

namespace SolsaFen
{
    /// <summary>
    /// Reads and writes settings as values under HKLM\SOFTWARE\VelmeRel\&lt;name&gt;, falling back
    /// to in-memory defaults when a value is absent.
    /// </summary>
    public class ObderelOption
    {
        private string pathkey = "";
        private Hashtable m_DefaultValue = new Hashtable();

        public ObderelOption()
        {
        }

        /// <summary>
        /// Call Open before SetDefaultValue, because it clears any defaults set earlier.
        /// </summary>
        public bool Open(string name)
        {
            try
            {
                m_DefaultValue.Clear();
                pathkey = @"SOFTWARE\VelmeRel\" + name;
                RegistryKey regkey = Registry.LocalMachine.CreateSubKey(pathkey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (regkey == null) return false;

                regkey.Close();
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        public void SetDefaultValue(string name, object value)
        {
            if (m_DefaultValue.ContainsKey(name))
            {
                m_DefaultValue[name] = value;
            }
            else
                m_DefaultValue.Add(name, value);

        }
        /// <summary>
        /// A default is used only when the value is missing or the read throws; an unknown name
        /// with no default gives null.
        /// </summary>
        public object GetKey(string name)
        {
            object result = null;

            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(pathkey);
                if (regkey != null)
                {
                    result = regkey.GetValue(name);
                    regkey.Close();
                }
            }
            catch (Exception e)
            {
                result = null;
            }

            if (result == null)
            {
                if (m_DefaultValue.ContainsKey(name)) result = m_DefaultValue[name];
            }

            return result;
        }

        /// <summary>
        /// Does nothing, silently, when the key does not exist or the write fails; the registry
        /// value kind follows from the object's .NET type.
        /// </summary>
        public void SetKey(string name, object value)
        {
            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(pathkey, true);
                if (regkey == null) return;

                regkey.SetValue(name, value);
                regkey.Close();
            }
            catch (Exception e)
            {
            }
        }

    }
}
