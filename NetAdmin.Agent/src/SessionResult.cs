/*
 * Holds the outcome of a multi-device session: one overall status, starting at Success, and a
 * table of result strings keyed by IP address. Reads and writes of the status and of the table
 * each take a lock, and both are required members of the data contract.
 */
using System.Collections;
using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
	[DataContract]
	public class SessionResult
	{
		/// <summary>
		/// Static, so every SessionResult instance shares this single lock for its status.
		/// </summary>
		private static readonly object _sessionStatusLock = new object();
		private StatusEnum _sessionStatus;
		private Hashtable _deviceResults;

		public SessionResult()
		{
			_deviceResults = new Hashtable();
			_sessionStatus = StatusEnum.Success;
		}

		/// <summary>
		/// The serializer makes the object without running the constructor, so the table the
		/// DeviceResults setter locks is created here.
		/// </summary>
		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			_deviceResults = new Hashtable();
		}

		[DataMember(IsRequired = true)]
		public StatusEnum SessionStatus
		{
			get
			{
				lock (_sessionStatusLock)
				{
					return _sessionStatus;
				}
			}
			set
			{
				lock (_sessionStatusLock)
				{
					_sessionStatus = value;
				}
			}
		}

		[DataMember(IsRequired = true)]
		public Hashtable DeviceResults
		{
			get
			{
				lock (_deviceResults.SyncRoot)
				{
					return _deviceResults;
				}
			}
			set
			{
				lock (_deviceResults.SyncRoot)
				{
					_deviceResults = value;
				}
			}
		}

		/// <summary>
		/// Keeps the first result stored for an address; a later call with the same address is
		/// ignored.
		/// </summary>
		public void AddDeviceResult(string ipAddress, string result)
		{
			lock (_deviceResults.SyncRoot)
			{
				if (!_deviceResults.ContainsKey(ipAddress))
				{
					_deviceResults.Add(ipAddress, result);
				}
			}
		}

		/// <summary>
		/// Replaces any stored result for the address, or adds it when absent.
		/// </summary>
		public void ChangeDeviceResult(string ipAddress, string resultToChange)
		{
			lock (_deviceResults.SyncRoot)
			{
				if (_deviceResults.ContainsKey(ipAddress))
				{
					_deviceResults[ipAddress] = resultToChange;
				}
				else
				{
					_deviceResults.Add(ipAddress, resultToChange);
				}
			}
		}
	}
}
