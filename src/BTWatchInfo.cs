/*
 * Stores one device's watch flags behind get_ and put_ accessors; after construction only the
 * alert flags and the public status can change.
 */
using InTheHand.Net;

namespace BlueFriendWatch
{
	public class BTWatchInfo
	{
		/// <summary>
		/// No setter exists, so the constructor's value lasts for the object's lifetime.
		/// </summary>
		string address;
		bool evt_going;
		bool evt_coming;
		public int status;

		public BTWatchInfo(string address,
							bool evt_going,
							bool evt_coming
							)
		{
			// -1 is the only status value this class ever sets.
			status = -1;
			this.address = address;
			this.evt_going = evt_going;
			this.evt_coming = evt_coming;
		}

		public string get_address()
		{
			return this.address;
		}

		public bool get_evt_going()
		{
			return this.evt_going;
		}

		public bool get_evt_coming()
		{
			return this.evt_coming;
		}

		public void put_evt_going(bool going)
		{
			this.evt_going = going;
		}

		public void put_evt_coming(bool coming)
		{
			this.evt_coming = coming;
		}

		~BTWatchInfo()
		{
		}
	}
}
