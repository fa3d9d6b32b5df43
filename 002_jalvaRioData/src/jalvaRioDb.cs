/*
 * Stores the program's local state in a SQLite file: registered software, install history,
 * notifications, and a key/value Info table. OpenDb must be called first. It creates the folder
 * and, for a new file, the schema and seed rows, then keeps one connection open in m_Connection,
 * which every other method uses until CloseDb. Most methods catch and discard errors, so a failed
 * write returns normally and a failed read yields null, false, or an empty or partial collection.
 * When the process runs elevated as administrator, OpenDb may add a read/write rule for Everyone
 * to the file's ACL.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.IO;

using jalvaRio.Data;

namespace jalvaRio.Data
{
	/// <summary>
	/// Mirrors a Notifications row. Id is filled by AddNotification or on read-back, and Time only
	/// on read-back, since AddNotification stamps its own time instead of using this one.
	/// </summary>
	public class Notification
	{
		public Notification()
		{
		}

		public Notification(NotificationType type, string title, string mess, bool isTray)
		{
			Title = title;
			Message = mess;
			Type = type;
			IsTray = isTray;
		}
		public long Id { get; set; }
		public DateTime Time { get; set; }
		public NotificationType Type { get; set; }
		public string Title { get; set; }
		public string Message	{ get; set; }
		public bool IsTray { get; set; }
	}

	public class jalvaRioDb
	{
		/// <summary>
		/// Shared by every query. It is null before OpenDb and after CloseDb, and while a new file
		/// is being created it briefly holds the creation connection.
		/// </summary>
		private SQLiteConnection m_Connection = null;
		private string m_ConnectionString = null;

		/// <summary>
		/// Returns true once the long-lived connection is open; any exception, including a failed
		/// schema creation, is printed to the console and results in false.
		/// </summary>
		public bool OpenDb()
		{
			// make sure the data folder exists
			if (!Directory.Exists(PathUtils.jalvaRioDataPath))
			{
				Directory.CreateDirectory(PathUtils.jalvaRioDataPath);
			}

			// Checked before any connection is opened, because opening a SQLite connection creates
			// a missing file, and the file's existence would then say nothing.
			bool bNewDb = !File.Exists(PathUtils.jalvaRioDbFile);
			m_ConnectionString = String.Format("data source=\"{0}\";Version=3;", PathUtils.jalvaRioDbFile);
			try
			{
				// create a new db file
				if (bNewDb)
				{
					// CreateDb and RegisterSoftware work through m_Connection, which is why the
					// field itself holds this short-lived connection; the using block disposes it
					// before the main connection replaces it.
					using (m_Connection = new SQLiteConnection(m_ConnectionString))
					{
						try
						{
							m_Connection.Open();
							CreateDb();
							m_Connection.Close();
						}
						catch (Exception)
						{
							// Deleting the half-built file makes the next OpenDb treat the
							// database as new and retry creation; the rethrow reaches the outer
							// catch, which returns false.
							m_Connection.Close();
							File.Delete(PathUtils.jalvaRioDbFile);
							throw;
						}
					}
				}

				// FixDbPermissions is called only from here, so when the process is not running as
				// administrator, the file's ACL is never changed.
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(identity);
                bool bIsAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);

                // if started as admin, fix db file permissions
				if (bIsAdministrator)
					FixDbPermissions();

				// open connection for all other uses
				m_Connection = new SQLiteConnection(m_ConnectionString);
				m_Connection.Open();
				return true;
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error {0}", ex);
				return false;
			}
		}

		public void CloseDb()
		{
			if (m_Connection != null)
			{
				m_Connection.Close();
				m_Connection = null;
			}
		}

		/// <summary>
		/// Key is the primary key, so inserting an existing key fails, the error is swallowed, and
		/// the old value stays.
		/// </summary>
		public void AddInfo(string key, string val)
		{
			string sql = "INSERT INTO Info (Key, Value) VALUES(@key, @val)";

			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@key", key);
				cmd.Parameters.AddWithValue("@val", val);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Changes only an existing row; for a missing key it affects zero rows and adds nothing.
		/// </summary>
		public void UpdateInfo(string key, string val)
		{
			string sql = "UPDATE Info SET Value=@val WHERE Key=@key";

			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@key", key);
				cmd.Parameters.AddWithValue("@val", val);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// An upsert made of two statements: a null from GetInfo (a missing key or a read error)
		/// selects insert, and any other value selects update.
		/// </summary>
		public void SetInfo(string key, string val)
		{
			string curVal = GetInfo(key);
			if (curVal == null)
			{
				AddInfo(key, val);
			}
			else
			{
				UpdateInfo(key, val);
			}
		}

		/// <summary>
		/// ExecuteScalar gives null when no row matches, so null means the key is missing; a read
		/// error also returns null, after being logged.
		/// </summary>
		public string GetInfo(string key)
		{
			string sql = "SELECT Value FROM Info WHERE Key=@key";

			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@key", key);
				try
				{
					var res = cmd.ExecuteScalar();
					if (res != null)
					{
						return res.ToString();
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Error {0}", ex);
				}
			}

			return null;
		}

		public void DeleteInfo(string key)
		{
			string sql = "DELETE FROM Info WHERE Key=@key";

			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@key", key);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// This and the next three properties each read or write one Info row under a fixed key,
		/// and each access runs its own query.
		/// </summary>
		public string MachineId
		{
            get
            {
                return GetInfo("MachineId");
            }
            set
            {
                SetInfo("MachineId", value);
            }
		}

		public string MachineName
		{
            get
            {
                return GetInfo("MachineName");
            }
            set
            {
                SetInfo("MachineName", value);
            }
		}

		public string ClientVersion
		{
            get
            {
                return GetInfo("ClientVersion");
            }
            set
            {
                SetInfo("ClientVersion", value);
            }
		}

		public string OSInfo
		{
            get
            {
                return GetInfo("OSInfo");
            }
            set
            {
                SetInfo("OSInfo", value);
            }
		}

		/// <summary>
		/// MachineId alone decides presence: without it the getter returns null even if the other
		/// three keys are stored.
		/// </summary>
		public jalvaRio.Data.Api.Machine Machine
		{
            get
			{
				string machineId = MachineId;
				if (machineId == null)
				{
					return null;
				}

				return new jalvaRio.Data.Api.Machine()
				{
					machine_id = machineId,
					machine_name = MachineName,
					client_version = ClientVersion,
					os_info = OSInfo
				};
			}

            // Writes the four keys one after another through SetInfo, each as its own statement.
            set
            {
                MachineId = value.machine_id;
                MachineName = value.machine_name;
                ClientVersion = value.client_version;
                OSInfo = value.os_info;
            }
        }

		/// <summary>
		/// Collects all Info rows into a dictionary; if an error occurs, the loop stops and the
		/// rows read so far are returned.
		/// </summary>
		public Dictionary<string, string> GetInfo()
		{
			var dict = new Dictionary<string, string>();
			string sql = "SELECT * FROM Info";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				try
				{
					using (var r = cmd.ExecuteReader())
					{
						while (r.Read())
						{
							var key = (string)r["Key"];
							var val = (string)r["Value"];
							dict[key] = val;
						}
						r.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return dict;
		}

		/// <summary>
		/// Any stored text other than the two names matched here, including a missing key, maps to
		/// InstallAll.
		/// </summary>
		public IPC.OperationMode GetOperatingMode()
		{
			var strMode = GetInfo("OperationMode");
			if (strMode == "InstallSelected")
			{
				return IPC.OperationMode.InstallSelected;
			}
			if (strMode == "InstallManual")
			{
				return IPC.OperationMode.InstallManual;
			}
			else
			{
				return IPC.OperationMode.InstallAll;
			}
		}

		/// <summary>
		/// Writes through UpdateInfo, so it relies on the OperationMode row that CreateDb inserts;
		/// an enum value not listed in the switch writes nothing.
		/// </summary>
		public void SetOperatingMode(IPC.OperationMode opm)
		{
			switch (opm)
			{
				case IPC.OperationMode.InstallAll:
					UpdateInfo("OperationMode", "InstallAll");
					break;
				case IPC.OperationMode.InstallSelected:
					UpdateInfo("OperationMode", "InstallSelected");
					break;
				case IPC.OperationMode.InstallManual:
					UpdateInfo("OperationMode", "InstallManual");
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// The stored Time is the current local time, not notif.Time; on success, LastInsertRowId,
		/// the connection's most recent AUTOINCREMENT id, is copied into notif.Id.
		/// </summary>
		public void AddNotification(Notification notif)
		{
			string sql = "INSERT INTO Notifications (Time,Type,Title,Message,IsTray) VALUES(@time,@type,@title,@mes,@tray)";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@time", DateTime.Now);
				// The enum is passed as it is; GetNotifications reads it back through ToString and
				// Enum.Parse, which accepts either a member name or a number.
				cmd.Parameters.AddWithValue("@type", notif.Type);
				cmd.Parameters.AddWithValue("@title", notif.Title);
				cmd.Parameters.AddWithValue("@mes", notif.Message);
				cmd.Parameters.AddWithValue("@tray", notif.IsTray);

				try
				{
					cmd.ExecuteNonQuery();
					notif.Id = m_Connection.LastInsertRowId;
				}
				catch (Exception)
				{
				}
			}
		}

		public void DeleteNotification(long notifId)
		{
			string sql = "DELETE FROM Notifications WHERE Id=@id";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@id", notifId);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Returns the rows of one channel, oldest first; a row that fails to convert ends the
		/// read, and the rows before it are returned.
		/// </summary>
		public ObservableCollection<Notification> GetNotifications(bool bIsTray)
		{
			var notifications = new ObservableCollection<Notification>();
			string sql = "SELECT * FROM Notifications WHERE IsTray=@tray ORDER BY Time ASC";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@tray", bIsTray);
				try
				{
					using (var r = cmd.ExecuteReader())
					{
						while (r.Read())
						{
							var n = new Notification();
							n.Id = (long)r["Id"];
							// IsTray is an INTEGER column, so Convert.ToBoolean maps 0 to false
							// and any other number to true.
							n.IsTray = Convert.ToBoolean(r["IsTray"]);
							n.Message = (string)r["Message"];
							n.Time = r.GetDateTime(r.GetOrdinal("Time"));
							n.Title = (string)r["Title"];
							n.Type = (NotificationType)Enum.Parse(typeof(NotificationType), r["Type"].ToString());

							notifications.Add(n);
						}
						r.Close();
					}
				}
				catch (Exception)
				{
				}
			}

			return notifications;
		}

		public ObservableCollection<Notification> GetTrayNotifications()
		{
			return GetNotifications(true);
		}

		public ObservableCollection<Notification> GetUINotifications()
		{
			return GetNotifications(false);
		}

		/// <summary>
		/// hist.Id is not assigned here; it stays unchanged until the row is read back by
		/// GetHistory.
		/// </summary>
		public void AddHistory(UpdateHistory hist)
		{
			string sql = "INSERT INTO History (SoftwareId, Name, Description, InstallTime, Result) VALUES(@sid, @name, @desc, @instime, @result)";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@sid", hist.SoftwareId);
				cmd.Parameters.AddWithValue("@name", hist.Name);
				cmd.Parameters.AddWithValue("@desc", hist.Description);
				cmd.Parameters.AddWithValue("@instime", hist.InstallDate);
				cmd.Parameters.AddWithValue("@result", hist.Result);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Newest entries come first; a failing row stops the read and leaves the entries collected
		/// so far.
		/// </summary>
		public ObservableCollection<UpdateHistory> GetHistory()
		{
			var history = new ObservableCollection<UpdateHistory>();
			string sql = "SELECT * FROM History ORDER BY InstallTime DESC";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				try
				{
					using (var r = cmd.ExecuteReader())
					{
						while (r.Read())
						{
							var hist = new UpdateHistory();
							hist.Id = (long)r["Id"];
							hist.SoftwareId = (string)r["SoftwareId"];
							hist.Name = (string)r["Name"];
							// Description is the only nullable History column; "as string" turns
							// DBNull into null, where a direct cast would throw.
							hist.Description = r["Description"] as string;

							hist.InstallDate = r.GetDateTime(r.GetOrdinal("InstallTime"));
							hist.Result = (string)r["Result"];
							history.Add(hist);
						}
						r.Close();
					}
				}
				catch (Exception)
				{
				}
			}

			return history;
		}

		/// <summary>
		/// Id is the primary key, so registering an existing id fails silently and keeps the first
		/// row; Selected takes its column default of 1.
		/// </summary>
		public void RegisterSoftware(string id, string name, int arch, string version, string installPath)
		{
			string sql = "INSERT INTO Software (Id, Name, Arch, Version, InstallPath) VALUES(@id, @name, @arch, @version, @path)";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@id", id);
				cmd.Parameters.AddWithValue("@name", name);
				cmd.Parameters.AddWithValue("@arch", arch);
				cmd.Parameters.AddWithValue("@version", version);
				cmd.Parameters.AddWithValue("@path", installPath);

				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		public void UpdateSoftwareVersion(string id, string version)
		{
			string sql = "UPDATE Software SET Version=@version WHERE Id=@id";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@id", id);
				cmd.Parameters.AddWithValue("@version", version);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		public void SetSoftwareSelected(string id, bool selected)
		{
			string sql = "UPDATE Software SET Selected=@selected WHERE Id=@id";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@id", id);
				cmd.Parameters.AddWithValue("@selected", selected);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// True only when a row with that Id exists; Name is NOT NULL, so a found row never gives
		/// DBNull, and a query error counts as not registered.
		/// </summary>
		public bool IsSoftwareRegistered(string id)
		{
			string sql = "SELECT Name FROM Software WHERE Id=@id";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@id", id);
				try
				{
					var res = cmd.ExecuteScalar();
					if (res == null || res == DBNull.Value)
					{
						return false;
					}
				}
				catch (Exception)
				{
					return false;
				}
			}
			
			return true;
		}

		/// <summary>
		/// Returns null both when the id is absent and when reading or converting the row fails.
		/// </summary>
		public RegisteredSoftware GetRegisteredSoftware(string id)
		{
			RegisteredSoftware rsw = null;
			string sql = "SELECT * FROM Software WHERE Id=@id";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@id", id);
				try
				{
					using (var r = cmd.ExecuteReader())
					{
						if (r.Read())
						{
							rsw = new RegisteredSoftware();
							rsw.Id = r["Id"].ToString();
							rsw.Name = r["Name"].ToString();
							rsw.Version = r["Version"].ToString();
							rsw.InstallPath = r["InstallPath"].ToString();
							rsw.Selected = Convert.ToBoolean(r["Selected"]);
							// SQLite returns INTEGER values as Int64, and unboxing must name the
							// stored type, so the value is unboxed as Int64 before being converted
							// to the enum.
							rsw.Arch = (SoftwareArch)(Int64)r["Arch"];
						}
						r.Close();
					}
				}
				catch (Exception)
				{
					rsw = null;
				}
			}

			return rsw;
		}

		public ObservableCollection<RegisteredSoftware> GetRegisteredSoftware()
		{
			var list = new ObservableCollection<RegisteredSoftware>();
			string sql = "SELECT * FROM Software";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				try
				{
					using (var r = cmd.ExecuteReader())
					{
						// Numbers the rows 1, 2, 3 in read order; Serial is not stored, and the
						// SELECT has no ORDER BY, so the numbering follows whatever order SQLite
						// returns.
						int Serial = 1;
						while (r.Read())
						{
							var rsw = new RegisteredSoftware();
							rsw.Id = r["Id"].ToString();
							rsw.Name = r["Name"].ToString();
							rsw.Version = r["Version"].ToString();
							rsw.InstallPath = r["InstallPath"].ToString();
							rsw.Selected = Convert.ToBoolean(r["Selected"]);
							rsw.Arch = (SoftwareArch)(Int64)r["Arch"];
							rsw.Serial = Serial++;
							list.Add(rsw);
						}
						r.Close();
					}
				}
				catch (Exception)
				{
				}
			}

			return list;
		}

		public void RemoveSoftware(string id)
		{
			string sql = "DELETE FROM Software WHERE Id=@id";
			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@id", id);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// A missing key or unparsable text yields DateTime.MinValue, because TryParse also sets
		/// its out value to MinValue on failure.
		/// </summary>
		public DateTime GetLastCheckTime()
		{
			string strDate = GetInfo("LastCheckTime");
			DateTime dt = DateTime.MinValue;
			DateTime.TryParse(strDate, out dt);
			return dt;
		}

		public DateTime GetLastInstallTime()
		{
			string strDate = GetInfo("LastInstallTime");
			DateTime dt = DateTime.MinValue;
			DateTime.TryParse(strDate, out dt);
			return dt;
		}

		/// <summary>
		/// Updates the row that CreateDb seeds; the provider converts the DateTime parameter to
		/// text, which GetLastCheckTime reads back with DateTime.TryParse.
		/// </summary>
		public void SetLastCheckTime(DateTime dt)
		{
			string sql = "UPDATE Info SET Value=@val WHERE Key='LastCheckTime'";

			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@val", dt);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		public void SetLastInstallTime(DateTime dt)
		{
			string sql = "UPDATE Info SET Value=@val WHERE Key='LastInstallTime'";

			using (SQLiteCommand cmd = new SQLiteCommand(sql, m_Connection))
			{
				cmd.Parameters.AddWithValue("@val", dt);
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Runs on the connection that OpenDb opened for a new file; any failing statement throws,
		/// and OpenDb then deletes the file.
		/// </summary>
		private void CreateDb()
		{
			string cmdSoftware = "CREATE TABLE Software (Id TEXT(36) PRIMARY KEY NOT NULL, Name TEXT NOT NULL, Arch INTEGER NOT NULL, Version TEXT NOT NULL, InstallPath TEXT NOT NULL, Selected INTEGER DEFAULT 1)";

			string cmdHistory = "CREATE TABLE History (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, SoftwareId TEXT(36) NOT NULL, Name TEXT NOT NULL, Description TEXT NULL, InstallTime TEXT NOT NULL, Result TEXT NOT NULL)";

			string cmdNotifications = "CREATE TABLE Notifications (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, Time INTEGER NOT NULL, Type TEXT NOT NULL, Title TEXT NOT NULL, Message TEXT NOT NULL, IsTray INTEGER NOT NULL)";

			string cmdInfo = "CREATE TABLE Info (Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL)";

			using (SQLiteCommand cmd = new SQLiteCommand(m_Connection))
			{
				cmd.CommandText = cmdSoftware;
				cmd.ExecuteNonQuery();
				cmd.CommandText = cmdHistory;
				cmd.ExecuteNonQuery();
				cmd.CommandText = cmdNotifications;
				cmd.ExecuteNonQuery();
				cmd.CommandText = cmdInfo;
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO Info (Key, Value) VALUES('DbVersion','1.0.0')";
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO Info (Key, Value) VALUES('OperationMode', 'InstallAll')";
				cmd.ExecuteNonQuery();
                // Registers the program itself as the first Software row; this works only because
                // OpenDb points m_Connection at the creation connection before calling CreateDb.
                RegisterSoftware("40425E6E-10A8-4FB6-89FB-0C516688EEF5", "jalvaRio", (int)SoftwareArch.Arch_x86, PathUtils.jalvaRioVersion, PathUtils.jalvaRioInstallPath);
				cmd.CommandText = "INSERT INTO Info (Key, Value) VALUES('LastCheckTime', @val)";
				// The parameter stays on the command, so the next INSERT reuses @val, and
				// LastInstallTime also starts at DateTime.MinValue.
				cmd.Parameters.AddWithValue("@val", DateTime.MinValue);
				cmd.ExecuteNonQuery();
				cmd.CommandText = "INSERT INTO Info (Key, Value) VALUES('LastInstallTime', @val)";
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Adds an Allow rule granting read and write to the Everyone SID unless
		/// HasWritePermissionOnDb already finds one; any failure is ignored, and the file keeps its
		/// previous ACL.
		/// </summary>
		private static void FixDbPermissions()
		{
			string pathDb = PathUtils.jalvaRioDbFile;
			// The file must exist
			if (!File.Exists(pathDb))
				return;

			// Check existing permissions
			if (HasWritePermissionOnDb())
				return;

			try
			{
				// Get acl for the file
				FileSecurity fSecurity = File.GetAccessControl(pathDb);

				// Add rw permissions
				SecurityIdentifier everyoneIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
				FileSystemAccessRule rule = new FileSystemAccessRule(everyoneIdentifier, FileSystemRights.Read | FileSystemRights.Write, AccessControlType.Allow);
				fSecurity.AddAccessRule(rule);

				File.SetAccessControl(pathDb, fSecurity);
			}
			catch (System.Runtime.InteropServices.SEHException)
			{
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Scans the explicit and inherited rules for the Everyone SID carrying every Write flag;
		/// the first such rule decides, with Allow giving true and Deny giving false, and an
		/// unreadable ACL also gives false.
		/// </summary>
		private static bool HasWritePermissionOnDb()
		{
			bool writeAllow = false;
			bool writeDenied = false;

			// Get info for the db file
			try
			{
				// Get acl for the file
				FileSecurity fSecurity = File.GetAccessControl(PathUtils.jalvaRioDbFile);
				if (fSecurity == null)
					return false;

				SecurityIdentifier everyoneIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
				// Passing the SecurityIdentifier type makes each rule report a SID, so comparing
				// Value strings with the Everyone SID is meaningful.
				var rules = fSecurity.GetAccessRules(true, true, everyoneIdentifier.GetType());
				if (rules == null)
					return false;

				foreach (FileSystemAccessRule rule in rules)
				{
					if (everyoneIdentifier.Value != rule.IdentityReference.Value)
						continue;

					// write
					if ((rule.FileSystemRights & FileSystemRights.Write) != FileSystemRights.Write)
						continue;

					// allow write
					if (rule.AccessControlType == AccessControlType.Allow)
					{
						writeAllow = true;
						break;
					}

					// deny write
					if (rule.AccessControlType == AccessControlType.Deny)
					{
						writeDenied = true;
						break;
					}
				}
			}
			catch (Exception)
			{
			}

			// if can write, but is not denied, then we're OK
			if (writeAllow)
			{
				return !writeDenied;
			}
			else
			{
				return false;
			}
		}
	}
}
