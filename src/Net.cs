using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Net;

namespace At
{
	public class Net
	{
		public enum PacketType : byte
		{
			PlayerCommands,
		};

		// commands are abstract things that need to do stuff.
		public class Command
		{
			public enum Id : byte
			{
				Invalid = 0,
				HumanMove,
				HumanMoveTowards,
				HumanEndTurn,
				HumanCursorMove,
				ChooseAttack,
				Fight,
				StartMove,
				EndMove,
				PlayerDone, // the player is done doing stuff
				HumanSell,
				HumanBuy,
				HumanUpgrade,
				StartFight,
				HumanAcceptQuest,
				SpawnPickup,
				SpawnMonster,
				FightQuest,
				ExploreQuest,
				AllArtefactsFound,
				GiveMoney,
				GiveGood,
				KillPlayer,
				RevealMap,
				SetPlayerPosition,
				PlayerOp,
				NewTurn,
				SyncTime,
				GameOver,
				PickupMoney,
				PickupCargo,
				PickupMap,
				PickupWhirpool,
				PickupExtraSpeed,
				ExploreQuestFinished,
				FightQuestFinished,
				// add new one here, if you add a new command
				Delimiter = 123 // this tells us that our command is properly decoded.
			}
			public byte id;

			public const uint MatchTargetID = 0xFFFFFFFF; 	// because at the time of writing humans don't even know about their playerID.
															// use when sending commands to a human. calls CanExecute always true

			// every command has an ID that gets written
			public Command()
			{
				id = (byte)Id.Invalid;
			}

			// override this to do the actual writing
			public virtual void WriteTo(PacketWriter pw)
			{
				pw.Write(id);
			}

			// likewise for this
			public virtual void ReadFrom(PacketReader pr)
			{

			}

			// subclasses implement this to mutate the game.
			public virtual void Execute(AtGame game, Player player)
			{

			}
		};

		// ensures our command casting / reading etc works
		public static Command DecodeCommand(PacketReader pr)
		{
			Command.Id id = (Command.Id)pr.ReadByte();
			Command result;

			switch (id)
			{
				case Command.Id.PlayerOp: result = new Player.CommandPlayerOp(); break;
				case Command.Id.HumanMove: result = new Player.CommandHumanMove(); break;
				case Command.Id.HumanMoveTowards: result = new Player.CommandHumanMoveTowards(); break;
				case Command.Id.HumanCursorMove: result = new Player.CommandHumanCursorMove(); break;
				case Command.Id.ChooseAttack: result = new Player.CommandChooseAttack(); break;
				case Command.Id.HumanEndTurn: result = new Player.CommandHumanTurnFinished(); break;
				case Command.Id.Fight: result = new Player.CommandFight(); break;
				case Command.Id.StartFight: result = new Player.CommandStartFight(); break;
				case Command.Id.StartMove: result = new Player.CommandStartMove(); break;
				case Command.Id.EndMove: result = new Player.CommandEndMove(); break;
				case Command.Id.SyncTime: result = new CommandSyncTime(); break;
				case Command.Id.PlayerDone: result = new Player.CommandPlayerDone(); break;
				case Command.Id.HumanSell: result = new Player.CommandHumanSell(); break;
				case Command.Id.HumanBuy: result = new Player.CommandHumanBuy(); break;
				case Command.Id.HumanUpgrade: result = new Player.CommandHumanUpgrade(); break;
				case Command.Id.HumanAcceptQuest: result = new Player.CommandHumanAcceptQuest(); break;
				case Command.Id.SpawnPickup: result = new CommandSpawnPickup(); break;
				case Command.Id.GameOver: result = new CommandGameOver(); break;
				case Command.Id.SpawnMonster: result = new CommandSpawnMonster(); break;
				case Command.Id.AllArtefactsFound: result = new CommandAllArtefactsFound(); break;
				case Command.Id.FightQuest: result = new CommandFightQuest(); break;
				case Command.Id.ExploreQuest: result = new CommandExploreQuest(); break;
				case Command.Id.GiveGood: result = new Player.CommandGiveGood(); break;
				case Command.Id.GiveMoney: result = new Player.CommandGiveMoney(); break;
				case Command.Id.KillPlayer: result = new CommandKillPlayer(); break;
				case Command.Id.NewTurn: result = new CommandNewTurn(); break;
				case Command.Id.RevealMap: result = new Player.CommandRevealMap(); break;
				case Command.Id.SetPlayerPosition: result = new Player.CommandSetPlayerPosition(); break;
				case Command.Id.PickupMoney: result = new Player.CommandPickupMoney(); break;
				case Command.Id.PickupCargo: result = new Player.CommandPickupCargo(); break;
				case Command.Id.PickupMap: result = new Player.CommandPickupMap(); break;
				case Command.Id.PickupWhirpool: result = new Player.CommandPickupWhirpool(); break;
				case Command.Id.PickupExtraSpeed: result = new Player.CommandPickupExtraSpeed(); break;
				case Command.Id.FightQuestFinished: result = new CommandFightQuestFinished(); break;
				case Command.Id.ExploreQuestFinished: result = new CommandExploreQuestFinished(); break;
				default: throw new InvalidOperationException();
			}
			
			// this is all that all other subclasses of the command have to do.
			if (result.id != (byte)id)
			{
				throw new InvalidProgramException();
			}
			result.ReadFrom(pr);

			byte delimiter = pr.ReadByte();
			if (delimiter != (byte)Command.Id.Delimiter)
			{
				Log.Out("Command id={0} : read/write length mismatch\n", id);
				throw new InvalidOperationException(string.Format("Command id={0} : read/write length mismatch\n", id));
			}

			return result;
		}

		// reads every command in the packet
		public static void DecodePacket(PacketReader pr, List<Command> cmds)
		{
			while (pr.Position < pr.Length)
			{
				cmds.Add(DecodeCommand(pr));
			}
		}
	}
}
