/*
 * Writes every Net.Command subclass that has a parameterless constructor into a PacketWriter,
 * decodes it with Net.DecodeCommand, and requires the same type, id and field values and a fully
 * read packet. It also requires every Id except Invalid and Delimiter to come from one of those
 * commands. Fill gives each field its own non-default value, and Show turns values into strings so
 * that lists and paths compare by content. The assembly attribute turns off parallel runs for the
 * whole test assembly, which all share one game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace At.Tests
{
	public class NetTests
	{
		static IEnumerable<FieldInfo> Fields(object o)
		{
			// GetFields on the runtime type does not return private fields declared in base
			// classes. The id field is left out so Fill cannot overwrite the id the constructor
			// set; it is compared separately.
			return o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.Name != "id");
		}

		// Gives every field a value of its own, so that a field lost on the wire shows.
		static void Fill(object o, int seed)
		{
			foreach (FieldInfo f in Fields(o))
			{
				// v cycles through 1 to 100 and is never 0, so a field that arrives at its default
				// shows up; seed 7 gives 8, then 9 for the next field.
				int v = seed++ % 100 + 1;
				Type t = f.FieldType;
				object value = null;
				// Negative ints check the sign, the fraction .25 checks doubles, and ushort stays
				// below 30001; fields of unlisted types keep their constructor values.
				if (t == typeof(byte)) value = (byte)v;
				else if (t == typeof(ushort)) value = (ushort)(v * 300);
				else if (t == typeof(int)) value = -v * 1000;
				else if (t == typeof(uint)) value = (uint)v * 100000u;
				else if (t == typeof(double)) value = v + 0.25;
				else if (t == typeof(bool)) value = true;
				else if (t == typeof(string)) value = "s" + v;
				else if (t == typeof(List<uint>)) value = new List<uint> { (uint)v, 7u };
				else if (t == typeof(List<string>)) value = new List<string> { "a" + v, "b" };
				else if (t == typeof(List<byte>)) value = new List<byte> { (byte)v, 3 };
				else if (t == typeof(MapPath)) value = new MapPath(new MapPathPoint(v, 2)).CloneAndAddPoint(new MapPathPoint(v + 1, 2));
				if (value != null)
					f.SetValue(o, value);
			}
		}

		static string Show(object value)
		{
			// Paths print as "x,y;x,y", other lists are joined by commas, and strings are kept out
			// of the list case because a string is also IEnumerable.
			MapPath path = value as MapPath;
			if (path != null)
				return string.Join(";", path.points.Select(p => p.x + "," + p.y));
			IEnumerable list = value as IEnumerable;
			if (list != null && !(value is string))
				return string.Join(",", list.Cast<object>());
			// The invariant culture keeps doubles printed with a dot, whatever the machine's
			// locale.
			return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		[Fact]
		public void EveryCommandDecodesToTheSameIdAndFields()
		{
			// Commands that need constructor arguments cannot be built here and are skipped.
			List<Type> types = typeof(Net.Command).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Net.Command)) && t.GetConstructor(Type.EmptyTypes) != null).ToList();
			HashSet<byte> ids = new HashSet<byte>();
			int seed = 0;
			foreach (Type type in types)
			{
				Net.Command cmd = (Net.Command)Activator.CreateInstance(type);
				Fill(cmd, seed += 7);
				PacketWriter pw = new PacketWriter();
				cmd.WriteTo(pw);
				// A Delimiter byte follows the command, as after every command in a packet.
				pw.Write((byte)Net.Command.Id.Delimiter);
				PacketReader pr = new PacketReader();
				pr.SetData(pw.ToArray());

				Net.Command decoded = Net.DecodeCommand(pr);

				Assert.Equal(type, decoded.GetType());
				Assert.Equal(cmd.id, decoded.id);
				// The decoder must read exactly the command and the delimiter; a byte left over or
				// read past the end makes Position differ from Length.
				Assert.Equal(pr.Length, pr.Position);
				foreach (FieldInfo f in Fields(cmd))
					Assert.True(Show(f.GetValue(cmd)) == Show(f.GetValue(decoded)), type.Name + "." + f.Name);
				ids.Add(cmd.id);
			}
			foreach (Net.Command.Id id in Enum.GetValues(typeof(Net.Command.Id)))
			{
				// Any Id that no tested command produces fails here, with its name in the message.
				if (id != Net.Command.Id.Invalid && id != Net.Command.Id.Delimiter)
					Assert.True(ids.Contains((byte)id), "no command decodes " + id);
			}
		}
	}
}
