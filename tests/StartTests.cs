/*
 * Checks that the game starts on the main menu with its content loaded, and that a volume changed
 * in the settings menu is saved. Literals scans the program's source for string literals passed to
 * lookup calls, and the first test asserts that each one resolves in the loaded texts, screens,
 * icons and sound cues.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace At.Tests
{
	public class StartTests
	{
		/// <summary>
		/// Resolves the src folder four levels above the test binaries and skips paths containing
		/// /obj/. It yields capture group 1 of every match of the pattern in every .cs file.
		/// </summary>
		static IEnumerable<string> Literals(string pattern)
		{
			string src = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "../../../../src"));
			foreach (string file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Where(f => !f.Contains("/obj/")))
				foreach (System.Text.RegularExpressions.Match m in Regex.Matches(File.ReadAllText(file), pattern))
					yield return m.Groups[1].Value;
		}

		[Fact]
		public void GameComesUpOnTheMainMenuWithAllItsContent()
		{
			AtGame game = GameHost.Game;

			Assert.IsType<MainMenu>(GameHost.FirstMode);
			Assert.NotNull(game.menu_font);
			Assert.Equal(3, game.CardDefinitionsByName.Count);
			Assert.NotEmpty(game.map_templates.Map);
			// Matches a word literal right after GetText( or texts[ that is closed by ) or ].
			foreach (string id in Literals("(?:GetText\\(|texts\\[)\"(\\w+)\"[\\])]"))
				Assert.True(game.texts.IsValidId(id), "text " + id);
			// Fixed screen names are checked as well as those found in the source.
			foreach (string screen in Literals("GetScreen\\(\"(\\w+)\"\\)").Concat(new[] { "MainMenu", "GameMenu", "Explore", "Trading", "Fighting", "Quests", "Credits", "Tutorial" }))
				Assert.True(game.GetScreen(screen) != null, "screen " + screen);
			foreach (string icon in Literals("(?:GetIcon\\(|DrawIcon\\(|DrawIconToRectangle\\(|DrawButtonToRect\\()\"(\\w+)\"[,)]"))
				Assert.True(game.GetIcon(icon).Name == icon, "icon " + icon);
			foreach (string cue in Literals("(?:PlaySound\\(|PlaySoundCue\\(|GetSoundCue\\(|SetActiveMusic\\()\"(\\w+)\"").Concat(new[] { "MainMenu" }))
				Assert.NotNull(game.GetSoundCue(cue));
		}

		[Fact]
		public void VolumesChangedInTheMenuLastAcrossARestart()
		{
			AtGame game = GameHost.Game;
			MainMenu mm = GameHost.ToMainMenu();
			GameHost.ClickMenuItem(game.GetText("HelpSettings"));
			float before = game.CurrentSettings.MusicVolume;

			FRectangle r = GameHost.Region("MainMenu", "MenuItemValue0");
			// Clicks the centre of the square at the left end of the value region; the next
			// assertion shows this lowers the music volume by 0.1.
			GameHost.Click(r.X + r.Height / 2, r.Y + r.Height / 2);

			Assert.Equal(before - 0.1f, game.CurrentSettings.MusicVolume, 3);
			// Loading the settings again gives the same value, so the change was stored and not
			// only held in memory.
			Assert.Equal(game.CurrentSettings.MusicVolume, PlayerSettings.Load().MusicVolume, 3);
		}
	}
}
