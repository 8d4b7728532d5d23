using System.Reflection;
using System.Runtime.Serialization;

namespace Rensadex.Tray.Tests;

/// <summary>
/// BuildTooltip, BuildMenu and RefreshMenu are private, so they are reached by reflection; the
/// context is made without its constructor, which would start polling the node and show an icon.
/// </summary>
public class TrayApplicationContextTests : IClassFixture<XDisplay>
{
    /// <summary>
    /// A null status means the node is unreachable. The equipment count appears only for
    /// Operational, and Status always sets two operational items. Draining is shown untranslated.
    /// </summary>
    [Theory]
    [InlineData(null, 0, "RENSADEX — Desconectado")]
    [InlineData("Operational", 3, "RENSADEX Node — Operacional · 2/3 equipamentos")]
    [InlineData("Paused", 0, "RENSADEX Node — Pausado")]
    [InlineData("Draining", 0, "RENSADEX Node — Draining")]
    public void TooltipFollowsTheStatus(string? state, int equipment, string expected)
    {
        Assert.Equal(expected, Call(null, "BuildTooltip", Status(state, equipment)));
    }

    [Theory]
    [InlineData("Operational", "Estado: Operacional ● (2/3 equip.)", true, false, true)]
    [InlineData("Paused", "Estado: Pausado ●", false, true, true)]
    [InlineData("Connecting", "Estado: Conectando…", false, false, false)]
    [InlineData(null, "Estado: Desconectado", false, false, false)]
    public void MenuFollowsTheStatus(string? state, string label, bool pause, bool resume, bool restartAndShutdown)
    {
        // GetUninitializedObject skips the constructor and field initializers, so no field is set
        // until assigned here.
        var context = (TrayApplicationContext)FormatterServices.GetUninitializedObject(typeof(TrayApplicationContext));
        var menu = (ContextMenuStrip)Call(context, "BuildMenu")!;
        // RefreshMenu works on the _menu field, so the built menu must be stored there first.
        typeof(TrayApplicationContext).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(context, menu);

        Call(context, "RefreshMenu", Status(state, 3));

        // Fixed indices tie the test to the menu order: adding or moving an item breaks them.
        // Pause and resume are hidden through Available, while restart and shutdown are greyed out
        // through Enabled.
        Assert.Equal((label, pause, resume, restartAndShutdown, restartAndShutdown),
            (menu.Items[1].Text, menu.Items[5].Available, menu.Items[6].Available, menu.Items[7].Enabled, menu.Items[8].Enabled));
    }

    private static NodeStatusDto? Status(string? state, int equipment) =>
        state is null ? null : new NodeStatusDto { State = state, EquipmentCount = equipment, OperationalEquipment = 2 };

    /// <summary>
    /// One lookup serves both the static BuildTooltip, called with a null target, and the instance
    /// methods.
    /// </summary>
    private static object? Call(object? target, string method, params object?[] args) =>
        typeof(TrayApplicationContext)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!
            .Invoke(target, args);
}
