using System;
using System.Collections.Generic;

namespace dramevan
{
    /* camera properties need to be provided as strings for compatability with the existing c++ base class for Video Capture Graph
     * 
     * */
    public class Camera{
        /// <summary>
        /// Values are kept as strings; this dictionary is handed over as is by GetProperties,
        /// outside the lock.
        /// </summary>
        Dictionary<String, String> m_properties = new Dictionary<String, String>();
        #region Public methods
        public Dictionary<String, String> GetProperties() {return m_properties;}
        public void setProperty(String tag, String value){
            lock(this)
            {
                m_properties[tag] = value;
            }
        }

        /// <summary>
        /// Returns null for an unknown tag rather than throwing.
        /// </summary>
        public String getCSharpProperty( String tag )
        {
            lock(this)
            {
                if (!m_properties.ContainsKey(tag)) return null;
                else 
                    return m_properties[tag];
            }   
        }
        #endregion
    }
}
