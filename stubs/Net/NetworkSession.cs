// Stand-in for the Xbox LIVE / System Link session service of XNA 4 (Microsoft.Xna.Framework.Net),
// which MonoGame does not have: a session that lives on this machine, whose gamers are its local
// gamers. SendData hands a packet to every gamer of the session, the sender included.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Net
{
	public enum NetworkSessionType { SystemLink }

	public enum SendDataOptions { ReliableInOrder }

	public class GameEndedEventArgs : EventArgs
	{
	}

	public class NetworkSessionEndedEventArgs : EventArgs
	{
	}

	public class NetworkGamer
	{
		public byte Id { get; internal set; }
		public bool IsHost { get; internal set; }
		public virtual bool IsLocal { get { return false; } }
		public string Gamertag { get; internal set; }
		public object Tag { get; set; }
		internal NetworkSession Session;
	}

	public class LocalNetworkGamer : NetworkGamer
	{
		readonly Queue<KeyValuePair<NetworkGamer, byte[]>> inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

		public override bool IsLocal { get { return true; } }

		public bool IsDataAvailable { get { return inbox.Count > 0; } }

		public int ReceiveData(PacketReader data, out NetworkGamer sender)
		{
			KeyValuePair<NetworkGamer, byte[]> packet = inbox.Dequeue();
			sender = packet.Key;
			data.SetData(packet.Value);
			return packet.Value.Length;
		}

		public void SendData(PacketWriter data, SendDataOptions options)
		{
			byte[] bytes = data.ToArray();
			foreach (NetworkGamer g in Session.AllGamers)
			{
				LocalNetworkGamer lg = g as LocalNetworkGamer;
				if (lg != null)
					lg.inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(this, bytes));
			}
			data.BaseStream.SetLength(0);
		}
	}

	public class NetworkSession : IDisposable
	{
		readonly List<NetworkGamer> all = new List<NetworkGamer>();
		readonly List<LocalNetworkGamer> local = new List<LocalNetworkGamer>();

		public event EventHandler<GameEndedEventArgs> GameEnded;
		public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

		public ReadOnlyCollection<NetworkGamer> AllGamers { get { return all.AsReadOnly(); } }
		public ReadOnlyCollection<LocalNetworkGamer> LocalGamers { get { return local.AsReadOnly(); } }
		public bool IsHost { get; private set; }
		public bool IsDisposed { get; private set; }

		// Hosts a session on this machine with the given number of local gamers.
		public static NetworkSession Create(NetworkSessionType type, int maxLocalGamers, int maxGamers)
		{
			NetworkSession s = new NetworkSession();
			s.IsHost = true;
			for (int i = 0; i < maxLocalGamers; i++)
			{
				LocalNetworkGamer g = new LocalNetworkGamer();
				g.Id = (byte)i;
				g.IsHost = i == 0;
				g.Gamertag = string.Format("Player{0}", i + 1);
				g.Session = s;
				s.all.Add(g);
				s.local.Add(g);
			}
			return s;
		}

		// Packets are delivered as they are sent; nothing waits here.
		public void Update()
		{
		}

		public void Dispose()
		{
			if (IsDisposed)
				return;
			IsDisposed = true;
			if (SessionEnded != null)
				SessionEnded(this, new NetworkSessionEndedEventArgs());
		}
	}
}
