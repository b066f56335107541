using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WelnoRio.Form6252;
using Xunit;

// The windows share one X display and the program keeps per-user files, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test class derives from this. Before any of the program's types is touched, the per-user
/// config and data folders (licence, trial counter, autosave, previews) are pointed at a fresh
/// temporary folder, so a test run never reads or writes the real profile.
/// </summary>
public abstract class IsolatedProfile
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "form6252-tests-" + Guid.NewGuid().ToString("N"));

    static IsolatedProfile()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    /// <summary>Calls a private member of the program's own code, as the program itself would.</summary>
    public static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        try { return method.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>What Load example does with its sale once its prompt is answered Yes.</summary>
    public static MainWindow WindowWith(SaleProject sale)
    {
        var window = new MainWindow();
        SetField(window, "model", sale);
        Field<List<SaleProject>>(window, "portfolioSales").Add(sale);
        Call(window, "PopulateInputs");
        Call(window, "RefreshAll");
        return window;
    }

    public static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    public static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }
}
