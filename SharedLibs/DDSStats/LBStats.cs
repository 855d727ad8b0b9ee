using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DDSStats
{
	/// <summary>Named server statistics, shared across threads; GetStatsXml gives &lt;Stats&gt;&lt;Name&gt;value&lt;/Name&gt;...&lt;/Stats&gt;.</summary>
	public class LBStats
	{
		private readonly Dictionary<string, object> m_Stats = new Dictionary<string, object>();

		/// <summary>Sets the stat to its starting value.</summary>
		public void RegisterStat(string szName, object value)
		{
			SetStat(szName, value);
		}

		public void SetStat(string szName, object value)
		{
			lock (m_Stats)
			{
				m_Stats[szName] = value;
			}
		}

		/// <summary>The stat's value, or null if it was never set.</summary>
		public object GetStat(string szName)
		{
			lock (m_Stats)
			{
				object value;
				return m_Stats.TryGetValue(szName, out value) ? value : null;
			}
		}

		public void AddStat(string szName, int iValue)
		{
			AddStat(szName, (long) iValue);
		}

		/// <summary>Adds to a numeric stat; a stat not yet set starts from 0.</summary>
		public void AddStat(string szName, long lValue)
		{
			lock (m_Stats)
			{
				object value;
				m_Stats.TryGetValue(szName, out value);
				m_Stats[szName] = Convert.ToInt64(value) + lValue;
			}
		}

		public string GetStatsXml()
		{
			XElement stats = new XElement("Stats");
			lock (m_Stats)
			{
				foreach (KeyValuePair<string, object> stat in m_Stats)
				{
					stats.Add(new XElement(stat.Key, Convert.ToString(stat.Value)));
				}
			}
			return stats.ToString(SaveOptions.DisableFormatting);
		}
	}
}
