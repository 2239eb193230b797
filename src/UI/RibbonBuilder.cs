/*
 * Builds the plugin's ribbon once from a UIControlledApplication: one tab holding Connection,
 * Tools, Agent and Support panels, with each button bound to a command class loaded from the
 * assembly at assemblyPath. Every button gets the same contextual help object, and most are
 * registered with IconLibrary under the key used to load their icons. Connect and Agent Mode are
 * not registered that way; their buttons are returned in RibbonHandles so the runtime can change
 * them later, and Connect is the button RibbonStatus.Attach takes. Any button that fails to be
 * created throws InvalidOperationException and stops the rest of the ribbon from being built.
 */
using System.Diagnostics;
using Dralelor.RevitPlugin.Commands;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Holds references to ribbon items the runtime needs to update after construction.
/// </summary>
internal sealed record RibbonHandles(
    PushButton Connect,
    PushButton AgentMode);

internal static class RibbonBuilder
{
    /// <summary>
    /// Shared by CreateRibbonTab and every CreateRibbonPanel call; each panel is placed on the tab
    /// by this name.
    /// </summary>
    private const string TabName = "Axolotl BIM";
    private const string HelpUrl = "https://help.example";

    /// <summary>
    /// The tab must exist before any panel refers to it, so the order of CreateRibbonTab and the
    /// first CreateRibbonPanel matters.
    /// </summary>
    internal static RibbonHandles Build(UIControlledApplication application, string assemblyPath)
    {
        // Contextual Help (F1) on every button opens the help page.
        var help = new ContextualHelp(ContextualHelpType.Url, HelpUrl);

        // Connection
        application.CreateRibbonTab(TabName);

        var connectPanel = application.CreateRibbonPanel(TabName, "Connection");

        // Revit loads className from assemblyName when the button is clicked; typeof(...).FullName
        // keeps the name in step with renames of the command class.
        var connectData = new PushButtonData(
            name:       "ConnectToAgent",
            text:       "Connect",
            assemblyName: assemblyPath,
            className:  typeof(ConnectCommand).FullName!);
        connectData.ToolTip          = "Click to connect to Axolotl BIM";
        connectData.LongDescription  = "Sign in to Axolotl BIM so agents can work in this Revit session. " +
                                       "While connected, the same button disconnects.";
        // Each button with a large image uses the 32 px icon for LargeImage and the 16 px icon for
        // Image, loaded under the same key.
        connectData.LargeImage       = IconLibrary.Get("ConnectToAgent", 32);
        connectData.Image            = IconLibrary.Get("ConnectToAgent", 16);

        // Connect is not passed to IconLibrary.Register: RibbonStatus later redraws its images
        // from IconLibrary.GetConnectBase with a status dot.
        var connectButton = connectPanel.AddItem(connectData) as PushButton
            ?? throw new InvalidOperationException("Failed to create Connect button");
        connectButton.SetContextualHelp(help);

        // Sign out: clear the stored token and disconnect. Its availability is
        // decided by an AvailabilityClassName.
        var signOutData = new PushButtonData(
            name:        "SignOut",
            text:        "Sign out",
            assemblyName: assemblyPath,
            className:   typeof(SignOutCommand).FullName!);
        signOutData.ToolTip               = "Clear the stored token and disconnect";
        // Revit asks this class whether Sign out is enabled, so the button can be greyed out
        // without running SignOutCommand.
        signOutData.AvailabilityClassName = typeof(SignOutAvailability).FullName;
        signOutData.LargeImage            = IconLibrary.Get("SignOut", 32);
        signOutData.Image                 = IconLibrary.Get("SignOut", 16);

        // Same check as the Connect button's as/?? form: anything that is not a PushButton throws.
        if (connectPanel.AddItem(signOutData) is not PushButton signOutButton)
            throw new InvalidOperationException("Failed to create Sign out button");
        signOutButton.SetContextualHelp(help);
        // The key passed here must match the key given to IconLibrary.Get above so the same icon
        // set is found again.
        IconLibrary.Register(signOutButton, "SignOut");

        // Tools
        var practicalPanel = application.CreateRibbonPanel(TabName, "Tools");

        var openWebappData = new PushButtonData(
            name:       "OpenWebapp",
            text:       "Open Axolotl BIM",
            assemblyName: assemblyPath,
            className:  typeof(OpenWebappCommand).FullName!);
        openWebappData.ToolTip     = "Open the Axolotl BIM web app in your browser";
        openWebappData.LargeImage  = IconLibrary.Get("OpenWebapp", 32);
        openWebappData.Image       = IconLibrary.Get("OpenWebapp", 16);

        if (practicalPanel.AddItem(openWebappData) is not PushButton openWebappButton)
            throw new InvalidOperationException("Failed to create Open Axolotl BIM button");
        openWebappButton.SetContextualHelp(help);
        IconLibrary.Register(openWebappButton, "OpenWebapp");

        // Agent mode — the user-only consent control.
        var agentPanel = application.CreateRibbonPanel(TabName, "Agent");

        var agentModeData = new PushButtonData(
            name:       "AgentMode",
            text:       "Agent Mode",
            assemblyName: assemblyPath,
            className:  typeof(AgentModeCommand).FullName!);
        agentModeData.ToolTip         = "Choose how agents may use this model (off, read-only, confirm each write, or autonomous)";
        agentModeData.LongDescription = "Sets agent access in Revit — off refuses every agent request, reads included; read-only blocks all writes; confirm requires you to accept each one. This setting cannot be changed by any agent request; only this button changes it, and it applies to every agent surface (web app and local MCP clients).";
        agentModeData.LargeImage      = IconLibrary.Get("AgentMode", 32);
        agentModeData.Image           = IconLibrary.Get("AgentMode", 16);

        // Like Connect, Agent Mode is not registered with IconLibrary; it is one of the two
        // handles Build returns.
        var agentModeButton = agentPanel.AddItem(agentModeData) as PushButton
            ?? throw new InvalidOperationException("Failed to create Agent Mode button");
        agentModeButton.SetContextualHelp(help);

        // One-click kill switch → drops to Off.
        var stopData = new PushButtonData(
            name:       "StopAgentWrites",
            text:       "Stop",
            assemblyName: assemblyPath,
            className:  typeof(StopAgentWritesCommand).FullName!);
        stopData.ToolTip         = "Turn agent access off now (one-click kill switch → Off)";
        stopData.LongDescription = "Immediately turns agent access off across every agent surface: agents can neither read nor change the model. Use this the moment an agent looks wrong; turn access back on deliberately from Agent Mode.";
        stopData.LargeImage      = IconLibrary.Get("StopAgentWrites", 32);
        stopData.Image           = IconLibrary.Get("StopAgentWrites", 16);

        if (agentPanel.AddItem(stopData) is not PushButton stopButton)
            throw new InvalidOperationException("Failed to create Stop button");
        stopButton.SetContextualHelp(help);
        IconLibrary.Register(stopButton, "StopAgentWrites");

        // Settings (autonomy budgets, wall side holds, project role): lives on the
        // Agent panel beside Agent Mode.
        var budgetsData = new PushButtonData(
            name:       "Settings",
            text:       "Settings",
            assemblyName: assemblyPath,
            className:  typeof(SettingsCommand).FullName!);
        // The variable is named budgets, but the button is "Settings" and its icon key is
        // "AgentBudgets"; Register must use the icon key, not the button name.
        budgetsData.ToolTip         = "Autonomy budgets, this project's wall side holds and your role on it";
        budgetsData.LongDescription = "Autonomy budgets: how much an armed agent may do without asking on this computer. " +
            "Wall side holds: how strongly each kind of wall side holds its face, saved in this project. " +
            "Your role on this project: what an agent may change for you, saved in this project. " +
            "Only this window changes them; no agent request can.";
        // AlwaysAvailable decides whether Revit enables the button, in place of Revit's default
        // availability check.
        budgetsData.AvailabilityClassName = typeof(AlwaysAvailable).FullName;
        budgetsData.LargeImage      = IconLibrary.Get("AgentBudgets", 32);
        budgetsData.Image           = IconLibrary.Get("AgentBudgets", 16);

        if (agentPanel.AddItem(budgetsData) is not PushButton budgetsButton)
            throw new InvalidOperationException("Failed to create Settings button");
        budgetsButton.SetContextualHelp(help);
        IconLibrary.Register(budgetsButton, "AgentBudgets");

        // Support
        var supportPanel = application.CreateRibbonPanel(TabName, "Support");

        var logData = new PushButtonData(
            name:       "ShowLog",
            text:       "Open log file",
            assemblyName: assemblyPath,
            className:  typeof(ShowLogFileCommand).FullName!);
        // The three Support buttons are stacked, so each gets only a 16 px Image and no
        // LargeImage.
        logData.ToolTip    = "Open plugin.log in your default text editor";
        logData.Image      = IconLibrary.Get("ShowLog", 16);

        var sendDiagsData = new PushButtonData(
            name:       "SendDiagnostics",
            text:       "Send diagnostics",
            assemblyName: assemblyPath,
            className:  typeof(SendDiagnosticsCommand).FullName!);
        sendDiagsData.ToolTip  = "Send diagnostics to support — upload the plugin log to Axolotl BIM (you'll review before sending)";
        sendDiagsData.Image    = IconLibrary.Get("SendDiagnostics", 16);

        var aboutData = new PushButtonData(
            name:       "About",
            text:       "About",
            assemblyName: assemblyPath,
            className:  typeof(AboutCommand).FullName!);
        aboutData.ToolTip         = "Plugin version, build, and contact info";
        aboutData.LongDescription = "Shows the installed plugin version, build hash, publisher, and Axolotl BIM support contact information.";
        aboutData.Image           = IconLibrary.Get("About", 16);

        // AddStackedItems stacks the three buttons in one column. The key array must follow the
        // same order as the data arguments, because RegisterStack pairs items with keys by index.
        RegisterStack(
            supportPanel.AddStackedItems(logData, sendDiagsData, aboutData),
            help,
            ["ShowLog", "SendDiagnostics", "About"]);

        // Only the two buttons that change after startup are handed back to the caller.
        return new RibbonHandles(
            Connect:   connectButton,
            AgentMode: agentModeButton);
    }

    /// <summary>
    /// Pairs items[i] with commandKeys[i]. Example: the stack of three buttons gives items 0, 1 and
    /// 2, matched to "ShowLog", "SendDiagnostics" and "About". If items held more entries than
    /// there are keys, indexing commandKeys would throw.
    /// </summary>
    private static void RegisterStack(
        IList<RibbonItem> items,
        ContextualHelp help,
        params string[] commandKeys)
    {
        for (int i = 0; i < items.Count; i++)
        {
            // An item that is not a PushButton gets no help and no icon registration; a warning is
            // traced, and the remaining items are still processed.
            if (items[i] is not PushButton stacked) {
                Trace.TraceWarning($"[RibbonBuilder] Stacked item '{commandKeys[i]}' is not a PushButton — skipping help/theme wiring");
                continue;
            }
            stacked.SetContextualHelp(help);
            IconLibrary.Register(stacked, commandKeys[i]);
        }
    }

}
