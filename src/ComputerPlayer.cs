/*
 * Drives a computer-controlled player as a state machine over ControlFrameIndex values.
 * TurnStarted prepares per-turn data and picks a start frame from TopLevelGoal; each Control call
 * handles one frame and issues commands through SignalCommand, and once the frame reaches End it
 * signals turn finished. The scan methods fill shared lists (targets, pickups, dangerous enemies,
 * visible ports, unexplored port tiles) that later frames read at index 0, so a scan frame has to
 * run before the frames that read them. TopLevelGoal moves from Explore to Upgrade once every port
 * is known, then to FinishGame, and can fall back to Upgrade or go on to MoreMoney; InPort buys
 * upgrades and trades on arrival.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace At
{
	class ComputerPlayer: HumanPlayer
	{
		// -- Piece of data that is tought to be computable from other pieces of data
		[NonSerialized]
		public Dictionary<Port,bool> KnownPort;
		#region Computable
		/// <summary>
		/// Only the base data is written, so the AI goal, frame and scan lists are not stored by
		/// this class.
		/// </summary>
		public override void WriteTo(BinaryWriter w)
		{
			base.WriteTo(w);
		}
		public override void ReadFrom(BinaryReader r)
		{
			base.ReadFrom(r);
		}
		#endregion
		/// <summary>
		/// The values are spaced apart so a phase can use consecutive values: Control uses Init+1
		/// to Init+3 for its scan steps. End is int.MaxValue and has no case of its own in Control.
		/// </summary>
		public enum ControlFrameIndex
		{
			Init=0,
			Flee=100,
			MoveToCursor=200,
			Attack=300,
			Pickup=400,
			ReachPort=500,
			Explore=600,
			UpgradeInit=1000,
			Upgrade=1001,
			FinishInit=2000,
			Finish=2100,
			MoreMoneyInit=3000,
			MoreMoney=3001,
			End=int.MaxValue
		};
		public ControlFrameIndex ControlFrameVar;
		/// <summary>
		/// The setter stores the value and, unless it is Init, also copies it into
		/// ControlFrameNoInit, so that field keeps the last frame other than Init.
		/// </summary>
		public ControlFrameIndex ControlFrame
		{
			get
			{
				return ControlFrameVar;
			}

			set
			{
				ControlFrameVar=value;
				if(value!=ControlFrameIndex.Init)
				{
					ControlFrameNoInit=value;
				}
			}
		}
		public ControlFrameIndex ControlFrameNoInit;
		// Computable data
		private MapPath[,] PathsBitmap;
		/// <summary>
		/// Indices 0 to 2 have their own setting; any other value, negative ones included, gets
		/// color 3.
		/// </summary>
		public static Color GetColor(int i)
		{
			switch(i)
			{
				case 0:
				return Global.Settings.ComputerPlayerColor0;
				case 1:
				return Global.Settings.ComputerPlayerColor1;
				case 2:
				return Global.Settings.ComputerPlayerColor2;
				default:
				return Global.Settings.ComputerPlayerColor3;
			}
		}
		public enum Goal
		{
			Explore,
			Upgrade,
			FinishGame,
			MoreMoney, // no more attack or defense, hunt others
		}

		public Goal TopLevelGoal;
		/// <summary>
		/// Added to another player's DisplayLevel in IsDangerous. At 0, only players with a
		/// strictly higher level count as dangerous.
		/// </summary>
		public int DangerousEnemyBias;
		/// <summary>
		/// Reset in TurnStarted and incremented on each Control call; after 20 calls in one turn
		/// the frame is forced to End.
		/// </summary>
		public int WatchDogCounter;

		// Frame state private to Ai's

		public class PortTile
		{
			public Port Port;
			public int Distance;
			public PortTile(Port p)
			{
				Port=p;
				Distance=0;
			}
		}
		/// <summary>
		/// Distance starts as given and is replaced in ScanNeighborhood by a sort key.
		/// </summary>
		public class InvisibleMapTile
		{
			public int X;
			public int Y;
			public int Distance;
			public InvisibleMapTile(int x,int y,int d)
			{
				X=x;
				Y=y;
				Distance=d;
			}
		}
		/// <summary>
		/// upgrade_index 0 to 3 selects attack, cargo, speed or artefact in DoUpgrades' switch.
		/// </summary>
		private struct PriceSortRec
		{
			public int price;
			public int upgrade_index;
			public PriceSortRec(int p,int u)
			{
				price=p;
				upgrade_index=u;
			}
		}
		public Port TargetPort;

		public List<Player> VisiblePossibleTargets=new List<Player>();
		public List<Pickup> VisiblePossiblePickups=new List<Pickup>();
		public List<Player> VisibleDangerousEnemies=new List<Player>();
		/// <summary>
		/// Set to 10 when an Explore frame is chosen and cleared to 0 by InPort under the Explore
		/// goal; while it is nonzero, TopLevelGoalExplore does not switch to Attack or Pickup.
		/// </summary>
		public int PendingExplore;
		public List<Port> VisiblePorts=new List<Port>();
		public List<PortTile> InterestingPorts=new List<PortTile>();
		public List<InvisibleMapTile> InvisibleMapTiles=new List<InvisibleMapTile>();

		public ComputerPlayer(int x,int y,string name,string icon,string map_icon)
		{
			Set(x,y,name,icon,map_icon);
			DangerousEnemyBias=0;
			TopLevelGoal=Goal.Explore;
			// Trading starts with intention A, so the first Upgrade trip targets BestPathPortA.
			UpgradeIntention=UpgradeIntentionA;
		}
		public ComputerPlayer() : this(0,0,"","","")
		{
		}
		public override void TurnStarted()
		{
			WatchDogCounter=0;
			// Throws if the map's static path data is missing.
			if(match.Map.PortPathsLength==null)
			{
				throw new System.InvalidProgramException("static map data not computed");
			}
			if(BestUpgrade==null)
			{
				// BestUpgrade is assigned once per bot, round-robin through a counter shared on
				// the map; with 3 pairs, the first three bots get pairs 0, 1 and 2 and a fourth
				// bot gets pair 0 again.
				BestUpgrade=match.Map.BestUpgradePairs[match.Map.UsedBestUpgrade%match.Map.BestUpgradePairs.Count];
				match.Map.UsedBestUpgrade++;
			}
			if(KnownPort==null)
			{
				KnownPort=new Dictionary<Port,bool>();
				foreach(Port p in match.Map.Ports)
				{
					KnownPort[p]=false;
				}
			}
			base.TurnStarted();
			// Runs after the base turn start so each turn begins at the frame chosen for the
			// current goal.
			SetInitialFrame();
		}

		public void SetInitialFrame()
		{
			switch(TopLevelGoal)
			{
				case Goal.Explore:
				ControlFrame=ControlFrameIndex.Init;
				break;
				case Goal.MoreMoney:
				ControlFrame=ControlFrameIndex.MoreMoneyInit;
				break;
				case Goal.Upgrade:
				ControlFrame=ControlFrameIndex.UpgradeInit;
				break;
				case Goal.FinishGame:
				ControlFrame=ControlFrameIndex.FinishInit;
				break;
			}
		}
		public override void TurnFinished()
		{
			base.TurnFinished();
		}

		public bool IsDangerous(Player p)
		{
			// Example: with bias 0 and our level 3, a level-4 player is dangerous and a level-3
			// one is not.
			return p.DisplayLevel+DangerousEnemyBias>DisplayLevel;
		}

		// The following function creates a list of visible ports and unvisited tiles
		// used for learning new terrain
		public void ScanNeighborhood()
		{
			Log.Out("Ai ScanNeighborhood\n");
			VisiblePossibleTargets.Clear();
			VisiblePossiblePickups.Clear();
			InvisibleMapTiles.Clear();
			InterestingPorts.Clear();
			// Paths are searched from the ship within MovesLeft, treating obstacles as blocked
			// and, until all artefacts are found, the final monster as well. Non-null entries in
			// PathsBitmap mark tiles the search reached.
			match.ComputePath(new MapPathPoint(ShipX,ShipY),new MapPathPoint(),MovesLeft,TileAttributeFlags.Obstacle | (AllArtefactsFound ? 0 : TileAttributeFlags.FinalMonster),TileAttributeFlags.Player,out PathsBitmap);
			// VisibleBitmap is offset by MapBorder, while TileAttributes and PathsBitmap are
			// indexed without it.
			int border=match.MapBorder;
			for(int y=0;y<match.Map.Height;y++)
			{
				for(int x=0;x<match.Map.Width;x++)
				{
					// If tile has not been visited (i.e. we don't know type nor the path) add it to unvisited tiles
					// The further it is the lower priority it has
					TileAttributeFlags flags=match.TileAttributes[x,y].Flags;
					// Only port tiles become exploration targets: unseen ones, and seen ports not
					// yet marked true in KnownPort.
					if(!VisibleBitmap[border+x,border+y])
					{
						if((flags & TileAttributeFlags.Port)!=0)
						{
							InvisibleMapTiles.Add(new InvisibleMapTile(x,y,0));
						}
					}
					else
					{
						if((flags & TileAttributeFlags.Port)!=0)
						{
							Port port=match.GetPortAt(x,y);
							if(!KnownPort[port])
							{
								InvisibleMapTiles.Add(new InvisibleMapTile(x,y,0));
							}
						}
						MapPath path=PathsBitmap[x,y];
						if(path!=null)
						{
							if((flags & TileAttributeFlags.Port)!=0)
							{
								InterestingPorts.Add(new PortTile(match.GetPortAt(x,y)));
							}
							else if((flags & TileAttributeFlags.Player)!=0)
							{
								Player player=match.GetPlayerAt(x,y,null);
								if(player!=this)
								{
									Pickup pickup=player as Pickup;
									if(pickup!=null)
									{
										VisiblePossiblePickups.Add(pickup);
									}
									else if(player is HumanPlayer || player is Monster)
									{
										// Skips everyone once this bot has attacked this turn, and
										// skips dangerous players in any case.
										if(!AttackedThisTurn && !IsDangerous(player))
										{
											VisiblePossibleTargets.Add(player);
										}
									}
								}
							}
						}
					}
				}
			}
			VisiblePossibleTargets.Sort((p1,p2)=>(Distance(p1)-Distance(p2)));
			VisiblePossiblePickups.Sort((p1,p2)=>(Distance(p1)-Distance(p2)));
			for(int i=0;i<InvisibleMapTiles.Count;i++)
			{
				InvisibleMapTile t=InvisibleMapTiles[i];
				// The key 10000*distance plus list index sorts by distance and breaks ties by scan
				// order. Example: two tiles at distance 3 with indices 0 and 2 get keys 30000 and
				// 30002.
				t.Distance=10000*DistanceTo(t.X,t.Y)+i;
			}
			InvisibleMapTiles.Sort((t1,t2)=>(t1.Distance-t2.Distance));
			for(int i=0;i<InterestingPorts.Count;i++)
			{
				PortTile t=InterestingPorts[i];
				t.Distance=10000*DistanceTo(t.Port.X,t.Port.Y)+i;
			}
			InterestingPorts.Sort((p1,p2)=>(p1.Distance-p2.Distance));
		}

		/// <summary>
		/// Keeps only visible monsters and human players that are dangerous and whose InRange
		/// covers our ship.
		/// </summary>
		public void ScanPlayers()
		{
			VisibleDangerousEnemies.Clear();
			int border=match.MapBorder;
			foreach(Player p in new ValidPlayers(match.Players))
			{
				if(p!=this && VisibleBitmap[p.ShipX+border,p.ShipY+border])
				{
					if(p is Monster || p is HumanPlayer)
					{
						if(IsDangerous(p) && p.InRange(ShipX,ShipY))
						{
							VisibleDangerousEnemies.Add(p);
						}
					}
				}
			}
		}
		public void ScanVisiblePorts()
		{
			VisiblePorts.Clear();
			int border=match.MapBorder;
			foreach(Port p in match.Map.Ports)
			{
				if(VisibleBitmap[p.X+border,p.Y+border])
				{
					VisiblePorts.Add(p);
				}
			}
			// Nearest first by DistanceTo.
			VisiblePorts.Sort((p1,p2)=>(DistanceTo(p1.X,p1.Y)-DistanceTo(p2.X,p2.Y)));
		}

		// Update because the bot did "port upgrades"
		public void DoUpgrades()
		{
			// Keeps 25 in reserve. Each pass collects the positive prices of the current port's
			// attack type, cargo (3), speed (4) and artefact (5) and buys the cheapest if the
			// budget covers it. The loop stops when a pass buys nothing and the budget is left
			// unchanged. Example: with Money 125 the budget is 100; prices 40 and 70 buy the 40
			// item, leaving 60, and if the next pass's cheapest price is 70 the loop ends.
			int money=Money-25;
			int old_money=0;
			while(money!=old_money)
			{
				old_money=money;
				List<PriceSortRec> price_list=new List<PriceSortRec>();
				// damage
				int attack_type=(int)CurrentPort.UpgradeAttack;
				int p=UpgradePrice(attack_type);
				if(p>0)price_list.Add(new PriceSortRec(p,0));
				// cargo
				p=UpgradePrice(3);
				if(p>0)price_list.Add(new PriceSortRec(p,1));
				// speed
				p=UpgradePrice(4);
				if(p>0)price_list.Add(new PriceSortRec(p,2));
				// artefact
				p=UpgradePrice(5);
				if(p>0)price_list.Add(new PriceSortRec(p,3));
				if(price_list.Count>1)
				{
					price_list.Sort((a,b)=>(a.price-b.price));
				}
				if(price_list.Count>0 && price_list[0].price<=money)
				{
					switch(price_list[0].upgrade_index)
					{
						case 0:
						SignalCommand(new CommandHumanUpgrade(attack_type));
						break;
						case 1:
						SignalCommand(new CommandHumanUpgrade(3));
						break;
						case 2:
						SignalCommand(new CommandHumanUpgrade(4));
						break;
						case 3:
						SignalCommand(new CommandHumanUpgrade(5));
						break;
					}
					// Commands are flushed inside the loop, before the next pass asks for prices
					// again.
					match.FlushLocalCommands();
					FlushLocalCommands();
					money-=price_list[0].price;
				}
			}
		}
		public override void InPort()
		{
			// The call below depends on CurrentPort, so the base handling runs first.
			base.InPort(); // updates damage
			Log.Out("Ai {0} : InPort, TopLevelGoal={1}\n",Name,TopLevelGoal);
			switch(TopLevelGoal)
			{
				case Goal.Explore:
				PendingExplore=0;
				// Explore marks this port known and restarts the frames. Upgrade and MoreMoney
				// also run the current trade intention, which flips it to the other one.
				// FinishGame only buys upgrades.
				KnownPort[CurrentPort]=true;
				DoUpgrades();
				SetInitialFrame();
				break;
				case Goal.MoreMoney:
				case Goal.Upgrade:
				DoUpgrades();
				UpgradeIntention();
				break;
				case Goal.FinishGame:
				DoUpgrades();
				break;
			}
			match.ChangeState(Match.State.PlayerControl);
			UpdateShipLevel();
		}
		public virtual void PrepareForUpgrade()
		{
			// Marks every port known and the whole visibility grid, border included, as seen, so
			// ScanNeighborhood adds no exploration tiles from then on.
			TopLevelGoal=Goal.Upgrade;
			foreach(Port p in match.Map.Ports)
			{
				KnownPort[p]=true;
			}
			for(int y=0;y<VisibleBitmap.GetLength(1);y++)
			{
				for(int x=0;x<VisibleBitmap.GetLength(0);x++)
				{
					VisibleBitmap[x,y]=true; // we probably will avoid artefacts, so use only ports and city center
				}
			}
		}

		/// <summary>
		/// Returns pairs of (good index 0 to 2, static price) sorted cheapest first.
		/// </summary>
		public static List<KeyValuePair<int,int>> GetSortedPrices(Port port)
		{
			List<KeyValuePair<int,int>> prices=new List<KeyValuePair<int, int>>();
			for(int i=0;i<3;i++)
			{
				prices.Add(new KeyValuePair<int,int>(i,port.StaticGoodsPrices[i]));
			}
			prices.Sort((p1,p2)=>{return p1.Value-p2.Value;});
			return prices;
		}
		public delegate void Intention();
		public delegate void PortExecuteIntent();
		/// <summary>
		/// Holds either UpgradeIntentionA or UpgradeIntentionB. Control compares it with
		/// UpgradeIntentionA to choose which port of BestUpgrade to head for.
		/// </summary>
		public Intention UpgradeIntention;
		public BestUpgradePortPair BestUpgrade;
		/// <summary>
		/// Called after Control has set the frame to End, so each check below only acts while
		/// nothing has yet been chosen. Attack is tried first (Money under 175), then Pickup (under
		/// 150), then Explore. Example: with Money 100 and both targets and pickups in view, Attack
		/// wins; with 160 only Attack is possible; with 180 neither is.
		/// </summary>
		public virtual void TopLevelGoalExplore()
		{
			// first figure out if we can go to upgrade
			if(KnownPort.All(kvp=>kvp.Value))
			{
				// upgrade
				PrepareForUpgrade();
				SetInitialFrame();
				return;
			}
			if(PendingExplore==0)
			{
				if(ControlFrame==ControlFrameIndex.End && Money<175 && VisiblePossibleTargets.Count>0)
				{
					ControlFrame=ControlFrameIndex.Attack;
				}
				if(ControlFrame==ControlFrameIndex.End && Money<150 && VisiblePossiblePickups.Count>0)
				{
					ControlFrame=ControlFrameIndex.Pickup;
				}
			}
			if(ControlFrame==ControlFrameIndex.End && InvisibleMapTiles.Count>0)
			{
				// Explore and if we find nice ports we should change top level goal
				PendingExplore=10;
				ControlFrame=ControlFrameIndex.Explore;
			}
		}

		/// <summary>
		/// Sells all of good B, fills Cargo with good A, then makes B the next intention;
		/// UpgradeIntentionB does the mirror image. The two alternate on each port visit.
		/// </summary>
		public void UpgradeIntentionA()
		{
			for(int i=Goods[BestUpgrade.BestPathBuyGoodB];i>0;i--)
			{
				SignalCommand(new CommandHumanSell(BestUpgrade.BestPathBuyGoodB));
			}
			for(int i=Cargo;i>0;i--)
			{
				SignalCommand(new CommandHumanBuy(BestUpgrade.BestPathBuyGoodA));
			}
			UpgradeIntention=UpgradeIntentionB;
		}
		public void UpgradeIntentionB()
		{
			for(int i=Goods[BestUpgrade.BestPathBuyGoodA];i>0;i--)
			{
				SignalCommand(new CommandHumanSell(BestUpgrade.BestPathBuyGoodA));
			}
			for(int i=Cargo;i>0;i--)
			{
				SignalCommand(new CommandHumanBuy(BestUpgrade.BestPathBuyGoodB));
			}
			UpgradeIntention=UpgradeIntentionA;
		}
		public override void Control()
		{
			// The current port is cleared at the start of each control step.
			CurrentPort=null;
			if(++WatchDogCounter>20)
			{
				ControlFrame=ControlFrameIndex.End;
				Log.Out("Ai {0} : Control, turn ended by WatchDog\n",Name);
			}
			// An initial frame of any goal ends the turn once the tile moves made this turn reach
			// the ship's speed.
			if((ControlFrame==ControlFrameIndex.Init || ControlFrame==ControlFrameIndex.UpgradeInit || ControlFrame==ControlFrameIndex.FinishInit || ControlFrame==ControlFrameIndex.MoreMoneyInit) && TileMovesInThisTurn>=GetSpeed() )
			{
				ControlFrame=ControlFrameIndex.End;
			}
			if(ControlFrame==ControlFrameIndex.End)
			{
				SignalCommand(new CommandHumanTurnFinished());
				TargetPort=null;
			}
			Log.Out("Ai {0} : Control, ControlFrame={1}\n",Name,ControlFrame);
			switch(ControlFrame)
			{
				// The Init scans run one per Control call: players, then visible ports, then the
				// neighborhood, then the decision.
				case ControlFrameIndex.Init:
				ScanPlayers();
				ControlFrame=ControlFrameIndex.Init+1;
				break;
				case ControlFrameIndex.Init+1:
				ScanVisiblePorts();
				ControlFrame=ControlFrameIndex.Init+2;
				break;
				case ControlFrameIndex.Init+2:
				ScanNeighborhood();
				ControlFrame=ControlFrameIndex.Init+3;
				break;
				case ControlFrameIndex.Init+3:
				// End is set first so TopLevelGoalExplore can tell that no frame has been chosen
				// yet.
				ControlFrame=ControlFrameIndex.End;
				TopLevelGoalExplore();
				break;
				case ControlFrameIndex.Explore:
				// InvisibleMapTiles is non-empty here because TopLevelGoalExplore chooses Explore
				// only in that case; the move itself happens in the MoveToCursor frame.
				SignalCommand(new CommandHumanCursorMove(InvisibleMapTiles[0].X,InvisibleMapTiles[0].Y));
				ControlFrame=ControlFrameIndex.MoveToCursor;
				break;
				// Attack frame
				case ControlFrameIndex.Attack:
				Player target=VisiblePossibleTargets[0];
				SignalCommand(new CommandHumanCursorMove(target.ShipX,target.ShipY));
				ControlFrame=ControlFrameIndex.MoveToCursor;
				break;
				case ControlFrameIndex.Pickup:
				Pickup pickup=VisiblePossiblePickups[0];
				SignalCommand(new CommandHumanCursorMove(pickup.ShipX,pickup.ShipY));
				// Unlike the other frames, a pickup moves right away instead of passing through
				// MoveToCursor.
				SignalCommand(new CommandHumanMove());
				SetInitialFrame();
				break;
				// Reach a port to sell/refill cargo/upgrades
				case ControlFrameIndex.ReachPort:
				SignalCommand(new CommandHumanCursorMove(TargetPort.X,TargetPort.Y));
				ControlFrame=ControlFrameIndex.MoveToCursor;
				break;

				// Scores each reached tile: +1 for each map edge it lies on (2 in a corner), +10
				// times the level of each dangerous enemy whose range covers the path end, +30 if
				// a player stands there, and -100 for a port. The lowest score wins, and ties go
				// to the first tile in row-major order. Example: a port tile in range of one
				// level-3 enemy scores 30-100 = -70.
				case ControlFrameIndex.Flee:
				// select least dangerous path we have found
				MapPath path=null;
				int danger=int.MaxValue;
				for(int y=0;y<match.Map.Height;y++)
				{
					for(int x=0;x<match.Map.Width;x++)
					{
						MapPath newpath=PathsBitmap[x,y];
						if(newpath!=null)
						{
							int newdanger=0;
							if(x==0 || x==match.Map.Width-1)
							{
								newdanger++;
							}
							if(y==0 || y==match.Map.Height-1)
							{
								newdanger++;
							}
							MapPathPoint end=newpath.GetLastPoint();
							foreach(Player p in VisibleDangerousEnemies)
							{
								if(p.InRange(end.x,end.y))
								{
									newdanger+=p.DisplayLevel*10;
								}
							}
							TileAttributeFlags attr=match.TileAttributes[end.x,end.y].Flags;
							if((attr & TileAttributeFlags.Player)!=0)
							{
								newdanger+=30;
							}
							if((attr & TileAttributeFlags.Port)!=0)
							{
								newdanger-=100;
							}
							if(newdanger<danger)
							{
								danger=newdanger;
								path=newpath;
							}
						}
					}
				}
				if(path!=null)
				{
					MapPathPoint p=path.GetLastPoint();
					SignalCommand(new CommandHumanCursorMove(p.x,p.y));
					ControlFrame=ControlFrameIndex.MoveToCursor; // not very efficient
				}
				else
				{
					ControlFrame=ControlFrameIndex.End;
				}
				break;
				// After the move command the frame returns to the goal's start, so the next call
				// scans again.
				case ControlFrameIndex.MoveToCursor:
				SignalCommand(new CommandHumanMoveTowards());
				SetInitialFrame();
				break;
				case ControlFrameIndex.UpgradeInit:
				ControlFrame=ControlFrameIndex.Upgrade;
				ScanNeighborhood();
				break;
				case ControlFrameIndex.Upgrade:
				// The threshold adds 50 in reserve, every remaining cargo, speed and per-type
				// attack level up to where the price function turns negative, and the artefact
				// price (base plus four increments) for each of the three artefact bits still
				// clear. Example: if only cargo levels costing 100 and 200 remain and all
				// artefacts are owned, the threshold is 350.
				int upgrade_minimum=50; // save 50 supp
				int price;
				for(int i=Cargo+1;(price=GetCargoPrice(i))>=0;i++)
				{
					upgrade_minimum+=price;
				}
				for(int i=Speed+1;(price=GetSpeedPrice(i))>=0;i++)
				{
					upgrade_minimum+=price;
				}
				for(int i=GetAttackByType(AttackType.PAPER).level+1;(price=GetAttackPrice(i))>=0;i++)
				{
					upgrade_minimum+=price;
				}
				for(int i=GetAttackByType(AttackType.SCISSORS).level+1;(price=GetAttackPrice(i))>=0;i++)
				{
					upgrade_minimum+=price;
				}
				for(int i=GetAttackByType(AttackType.STONE).level+1;(price=GetAttackPrice(i))>=0;i++)
				{
					upgrade_minimum+=price;
				}
				int artefact_price=Global.Settings.BaseArtefactPrice+Global.Settings.ArtefactPriceIncrement*4;
				if((ArtefactMask & 1)==0)upgrade_minimum+=artefact_price;
				if((ArtefactMask & 2)==0)upgrade_minimum+=artefact_price;
				if((ArtefactMask & 4)==0)upgrade_minimum+=artefact_price;
				if(Money>upgrade_minimum)
				{
					Log.Out("Ai {0} : Upgrade finished -> switch to FinishGame\n",Name);
					TopLevelGoal=Goal.FinishGame;
					SetInitialFrame();
					break;
				}
				ControlFrame=ControlFrameIndex.End;
				// Every third turn, visible pickups come first and then attack targets; otherwise
				// the bot heads for port A or B of BestUpgrade, whichever matches the current
				// intention.
				if(match.Turn%3==0)
				{
					if(VisiblePossiblePickups.Count>0)
					{
						Log.Out("Ai {0} : Upgrade -> Pickup\n",Name);
						ControlFrame=ControlFrameIndex.Pickup;
					}
					else if(VisiblePossibleTargets.Count>0)
					{
						Log.Out("Ai {0} : Upgrade -> Attack\n",Name);
						ControlFrame=ControlFrameIndex.Attack;
					}
				}
				if(ControlFrame==ControlFrameIndex.End)
				{
					TargetPort=UpgradeIntention==UpgradeIntentionA ? BestUpgrade.BestPathPortA : BestUpgrade.BestPathPortB;
					Log.Out("Ai {0} : Upgrade -> ReachPort\n",Name);
					ControlFrame=ControlFrameIndex.ReachPort;
				}
				break;

				case ControlFrameIndex.FinishInit:
				// Below 30 money the bot goes back to the Upgrade goal.
				if(Money<30)
				{
					TopLevelGoal=Goal.Upgrade;
					SetInitialFrame();
					break;
				}
				ControlFrame=ControlFrameIndex.Finish;
				TargetPort=null;
				float winner_distance=float.MaxValue;
				// Picks the nearest port that either holds an artefact whose bit in ArtefactMask
				// is clear or raises an attack type below level 6; both checks share
				// winner_distance.
				foreach(Port p in match.Map.Ports)
				{
					if(p.ArtefactInPort>=0 && 0==(ArtefactMask & (1u<<p.ArtefactInPort)))
					{
						float dist=DistanceTo(p.X,p.Y);
						if(dist<winner_distance)
						{
							TargetPort=p;
							winner_distance=dist;
						}
					}
					Attack att=GetAttackByType(p.UpgradeAttack);
					if(att.level<6)
					{
						float dist=DistanceTo(p.X,p.Y);
						if(dist<winner_distance)
						{
							TargetPort=p;
							winner_distance=dist;
						}
					}
				}
				// If all artefacts are found but neither inner branch applies, the frame stays
				// Finish, and the next call ends the turn.
				if(TargetPort!=null)
				{
					ControlFrame=ControlFrameIndex.ReachPort;
				}
				else if(AllArtefactsFound)
				{
					if(match.WinCondition is FinalMonsterWinningCondition)
					{
						if(match.FinalMonsterPosition!=null && !AttackedFinalMonsterInThisTurn)
						{
							SignalCommand(new CommandHumanCursorMove(match.FinalMonsterPosition.x,match.FinalMonsterPosition.y));
							ControlFrame=ControlFrameIndex.MoveToCursor; // not very efficient
						}
					}
					else if( GetAttackPrice(GetAttackByType(AttackType.PAPER).level)<0 && 
							GetAttackPrice(GetAttackByType(AttackType.SCISSORS).level)<0 &&
							GetAttackPrice(GetAttackByType(AttackType.STONE).level)<0 &&
							GetCargoPrice(Cargo)<0 &&
							GetSpeedPrice(Speed)<0)
					{
						// nothing interesting to buy - be greedy for money
						TopLevelGoal=Goal.MoreMoney;
						SetInitialFrame();
					}
				}
				else
				{
					ControlFrame=ControlFrameIndex.End;
				}
				break;
				case ControlFrameIndex.Finish:
				// Reached when FinishInit found no port and issued no move, so the turn ends on
				// the next call.
				ControlFrame=ControlFrameIndex.End;
				break;
				case ControlFrameIndex.MoreMoneyInit:
				ControlFrame=ControlFrameIndex.MoreMoney;
				ScanNeighborhood();
				break;
				case ControlFrameIndex.MoreMoney:
				// Prefers pickups, then attacks, and otherwise keeps trading between the
				// BestUpgrade ports.
				if(VisiblePossiblePickups.Count>0)
				{
					ControlFrame=ControlFrameIndex.Pickup;
				}
				else if(VisiblePossibleTargets.Count>0)
				{
					ControlFrame=ControlFrameIndex.Attack;
				}
				else
				{
					TargetPort=UpgradeIntention==UpgradeIntentionA ? BestUpgrade.BestPathPortA : BestUpgrade.BestPathPortB;
					ControlFrame=ControlFrameIndex.ReachPort;
				}
				break;
			}
			SetCursor();
		}

		public override int ChooseAttack(bool attacker,Combat combat)
		{
			// The choice is sent only when match.Game.ns is null or reports IsHost. The result
			// arrives as a CommandChooseAttack, and the method itself always returns -1.
			if(match.Game.ns==null || match.Game.ns.IsHost)
			{
				SignalCommand(new CommandChooseAttack(attacker,FindBestAttack(attacker,combat)));
			}
			return -1;
		}
	}
}
