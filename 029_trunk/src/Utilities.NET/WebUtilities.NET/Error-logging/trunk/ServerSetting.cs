/*
 * Holds the values of one row of the server list table, filled by
 * ServerSettingController.GetServerSettings, read back by SetServerSettings and turned into JSON
 * by the config handlers.
 */
using System;
using System.Web;
using System.Web.SessionState;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule
{
	public class ServerSetting
	{
		private int     m_id;
		private short   m_type;
		private string  m_host;
		private int     m_port;
		private string  m_username;
		private string  m_password;
		private string  m_others;

		public
		ServerSetting() 
		{
		}//ServerSetting

		public int
		ID
		{
			get { return m_id; }
			set { m_id = value; }
		}//ID

		public short
		Type
		{
			get { return m_type; }
			set { m_type = value; }
		}//Type

		public string
		Host
		{
			get { return m_host; }
			set { m_host = value; }
		}//Host

		public int
		Port
		{
			get { return m_port; }
			set { m_port = value; }
		}//Port

		public string
		Username
		{
			get { return m_username; }
			set { m_username = value; }
		}//Username

		/// <summary>
		/// Holds the decrypted password; SetServerSettings encrypts it again unless it equals the
		/// controller's fixed sentinel value.
		/// </summary>
		public string
		Password
		{
			get { return m_password; }
			set { m_password = value; }
		}//Password

		/// <summary>
		/// Free text that the handlers write as raw JSON when it is not empty.
		/// </summary>
		public string
		Others
		{
			get { return m_others; }
			set { m_others = value; }
		}//Others

	}//ServerSetting
}//AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule
