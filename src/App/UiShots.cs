/*
 * Renders every menu screen to a PNG with no player involved: each named entry's setup lambda
 * builds a screen stack on the shared MenuFlow, the flow is updated for a fixed run of frames into
 * an offscreen target, then drawn once and saved. In-world entries go through the in-game update
 * and draw calls and get a painted backdrop from FakeWorld underneath. Entries run in list order
 * against the same flow, so one shot can rely on what the previous one left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cross_platform.Game.UI;
using Cross_platform.Game.UI.Kit;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.App;

/// <summary>
/// Renders each menu screen offscreen, filled with sample characters and chat,
/// and saves every one as a PNG in a folder.
/// </summary>
public static class UiShots
{
    public static void Run(GraphicsDevice gd, MenuFlow flow, string dir, int width = 1920, int height = 1080)
    {
        Directory.CreateDirectory(dir);
        // PreserveContents keeps the target's pixels when it is unbound and bound again between
        // the settle updates and the final draw.
        using var target = new RenderTarget2D(gd, width, height, false, SurfaceFormat.Color,
                                              DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.PreserveContents);
        // Input is switched off for the whole run and switched back on once the last shot is
        // saved.
        flow.Ui.Input.Enabled = false;

        // Four sample characters, so the select and create screens are drawn with a populated
        // list.
        var sample = new FakeCharacterService(new[]
        {
            new CharacterSummaryDto { CharacterId = "a", Name = "Aldric", Vocation = VocationId.Knight, Level = 12, LastLogin = new DateTime(2026, 9, 30) },
            new CharacterSummaryDto { CharacterId = "b", Name = "Sylwen", Vocation = VocationId.Ranger, Level = 7, LastLogin = new DateTime(2026, 9, 21) },
            new CharacterSummaryDto { CharacterId = "c", Name = "Morrigan", Vocation = VocationId.Mage, Level = 19, LastLogin = new DateTime(2026, 8, 2) },
            new CharacterSummaryDto { CharacterId = "d", Name = "Bram", Vocation = VocationId.Warrior, Level = 1, LastLogin = new DateTime(2026, 7, 14) },
        });

        // Each entry is the PNG file name, the setup that builds its screens, and whether it is
        // updated and drawn through the in-game path. 16_chat_closed only closes the chat that
        // 15_chat_open opened, so it must stay after it.
        var shots = new List<(string Name, Action Setup, bool InWorld)>
        {
            ("01_main_menu", () => flow.ShowMainMenu(), false),
            ("02_multiplayer", () =>
            {
                // Most setups begin from the main menu so the screen pushed next does not sit on
                // whatever the previous shot left.
                flow.ShowMainMenu();
                flow.Push(new MultiplayerScreen(flow));
            }, false),
            ("02b_online", () =>
            {
                flow.ShowMainMenu();
                flow.Push(new OnlineScreen(flow));
            }, false),
            ("03_settings_video", () =>
            {
                flow.ShowMainMenu();
                flow.Push(new SettingsScreen(flow, SettingsScreen.Tab.Video));
            }, false),
            ("04_settings_audio", () =>
            {
                flow.ShowMainMenu();
                flow.Push(new SettingsScreen(flow, SettingsScreen.Tab.Audio));
            }, false),
            ("05_settings_gameplay", () =>
            {
                flow.ShowMainMenu();
                flow.Push(new SettingsScreen(flow, SettingsScreen.Tab.Gameplay));
            }, false),
            ("06_settings_controls", () =>
            {
                flow.ShowMainMenu();
                flow.Push(new SettingsScreen(flow, SettingsScreen.Tab.Controls));
            }, false),
            ("07_credits", () =>
            {
                flow.ShowMainMenu();
                flow.Push(new CreditsScreen(flow));
            }, false),
            ("08_character_select", () =>
                flow.ShowCharacterSelect(sample, "Hosting on UDP 9050  -  friends can join at 192.168.1.20"), false),
            ("09_character_create", () =>
            {
                flow.ShowCharacterSelect(sample, "");
                var create = new CharacterCreateScreen(flow, sample);
                create.Prefill("Isolde", VocationId.Mage, 3);
                flow.Push(create);
            }, false),
            ("09b_character_create_mystic", () =>
            {
                flow.ShowCharacterSelect(sample, "");
                var create = new CharacterCreateScreen(flow, sample);
                create.Prefill("Neria", VocationId.Mystic, 2);
                flow.Push(create);
            }, false),
            ("10_loading", () => flow.ShowLoading("Entering the world", true), false),
            ("11_dialog_disconnected", () =>
            {
                flow.ShowMainMenu();
                flow.ShowMessage("Disconnected", "The connection to the server was lost: the host stopped responding.", false);
            }, false),
            ("12_dialog_confirm", () =>
            {
                flow.ShowMainMenu();
                flow.Push(new ConfirmDialog(flow, "Quit game?", "Leave Weather Veins and return to the desktop.",
                                            "Quit", null, true, "Cancel", null));
            }, false),
            ("13_pause_menu", () =>
            {
                // OnEnteredWorld comes before the pause menu so that the in-game screens have an
                // in-world flow to open on.
                flow.OnEnteredWorld();
                flow.OpenPauseMenu();
            }, true),
            ("14_pause_settings", () =>
            {
                flow.OnEnteredWorld();
                flow.OpenPauseMenu();
                // PushInGame stacks the settings screen over the pause menu that is already open.
                flow.PushInGame(new SettingsScreen(flow, SettingsScreen.Tab.Audio));
            }, true),
            ("15_chat_open", () =>
            {
                flow.OnEnteredWorld();
                flow.Chat.AddSystem("Welcome to Verdant Vale.");
                flow.Chat.Add("Sylwen", "anyone up for the arena?", null);
                flow.Chat.Add("Aldric", "give me a minute, finishing the orc camp in Whisperwood first", null);
                flow.Chat.AddSystem("Morrigan has raised the PvP flag.");
                flow.Chat.Add("Morrigan", "come find me :)", null);
                flow.Chat.Open(flow.Ui);
                flow.Chat.Draft = "on my way, meet at the bridge";
            }, true),
            ("16_chat_closed", () => flow.Chat.Close(), true),
        };

        // The total time stays zero and the elapsed time is one sixtieth of a second; the same
        // value serves every update and draw, so the 42 settle frames below step the flow by 0.7
        // seconds of elapsed time.
        var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1.0 / 60));
        foreach (var (name, setup, inWorld) in shots)
        {
            setup();

            // Let transitions and layout settle before the capture.
            for (int i = 0; i < 42; i++)
            {
                gd.SetRenderTarget(target);
                // The in-world flag picks the update method, matching the draw method chosen
                // below.
                if (inWorld) flow.UpdateInGame(frame, true);
                else flow.Update(frame, true);
                gd.SetRenderTarget(null);
            }

            gd.SetRenderTarget(target);
            // Cleared to black because the preserved target would otherwise still hold the
            // previous shot's pixels.
            gd.Clear(Color.Black);
            if (inWorld)
            {
                // The backdrop is painted first so the in-game overlays are drawn over it instead
                // of over black.
                FakeWorld(flow.Ui);
                flow.DrawInGame(frame);
            }
            else
            {
                flow.Draw(frame);
            }
            gd.SetRenderTarget(null);

            // The file lands in the folder under the entry's name, for example 01_main_menu.png.
            string path = Path.Combine(dir, name + ".png");
            using (var file = File.Create(path))
                target.SaveAsPng(file, width, height);
            Console.WriteLine("[UiShots] " + path);
        }

        flow.Ui.Input.Enabled = true;
    }

    /// <summary>A painted backdrop of sky, hills and a few figures to stand in for the world behind in-game screens.</summary>
    private static void FakeWorld(UiContext ui)
    {
        // Measure runs before Screen is read, and Begin and End bracket every draw below.
        ui.Measure();
        Rectangle screen = ui.Screen;
        ui.Begin();

        // The top half is a sky gradient and the bottom half a ground gradient, meeting at the
        // horizon line.
        ui.Gradient(new Rectangle(0, 0, screen.Width, screen.Height / 2),
                    new Color(90, 120, 150), new Color(170, 160, 140));
        ui.Gradient(new Rectangle(0, screen.Height / 2, screen.Width, screen.Height / 2),
                    new Color(70, 96, 50), new Color(34, 52, 28));

        for (int hill = 0; hill < 9; hill++)
        {
            // Multiplication binds before the modulo, so hill 3 gives 159 % 140 = 19 and a base
            // size of 179; base sizes stay between 160 and 299 before Px scales them.
            int size = ui.Px(160 + hill * 53 % 140);
            // Hills are spaced an eighth of the width apart, so hill 8 is centred on the right
            // edge; each one rises a third of its height above the horizon.
            ui.Sb.Draw(ui.Skin.Disc,
                       new Rectangle(hill * screen.Width / 8 - size, screen.Height / 2 - size / 3, size * 2, size),
                       new Color(52, 78, 44));
        }

        for (int figure = 0; figure < 5; figure++)
        {
            // At width 1920 the figures stand at x = 320, 640, 960, 1280 and 1600, at 0.62, 0.67
            // and 0.72 of the height, repeating in that order.
            int x = screen.Width / 6 * (figure + 1);
            int y = (int)(screen.Height * (0.62f + 0.05f * (figure % 3)));
            // A half-transparent shadow sits 60 scaled pixels below the top of each 70-pixel body,
            // so it is near the feet.
            ui.Sb.Draw(ui.Skin.Glow, new Rectangle(x - ui.Px(40f), y + ui.Px(60f), ui.Px(80f), ui.Px(20f)),
                       Color.Black * 0.5f);
            ui.Fill(new Rectangle(x - ui.Px(14f), y, ui.Px(28f), ui.Px(70f)),
                    figure == 2 ? new Color(60, 120, 200) : new Color(150, 60, 50));
            ui.Sb.Draw(ui.Skin.Disc, new Rectangle(x - ui.Px(14f), y - ui.Px(26f), ui.Px(28f), ui.Px(28f)),
                       new Color(220, 180, 140));
        }

        ui.End();
    }
}
