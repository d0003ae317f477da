using System;
using System.Linq;
using Inmost.Core;
using Microsoft.UI.Xaml.Controls;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    /// <summary>The account tab, where the trial sends a person to sign in.</summary>
    public void OpenAccount() => Select("account");

    /// <summary>
    /// The account page as drawn, read back row by row. Its rows must be the ones the saved session
    /// calls for: the sign-in form with none, the plan and the sign-out with one. Only a page that
    /// matches reads "account page".
    /// </summary>
    public string AccountTest()
    {
        _section = "account";
        _page = string.Empty;
        BuildPage();
        bool signedIn = Host.AccountSessionStore.Load().HasValue;
        string[] expected = signedIn ? ["Plan", "This PC"] : ["Email", "Code", "Google"];
        RowReading[] rows = RowReadings().ToArray();
        foreach (RowReading row in rows)
            Log.Write("account-test: " + row.Line);
        string drawn = string.Join(",", rows.Select(row => row.Label));
        string summary = Panels(PageHost).FirstOrDefault()?.Summary ?? "none";
        string state = signedIn ? "signed in" : "signed out";
        return rows.Select(row => row.Label).SequenceEqual(expected)
            ? $"account page: {state} shows \"{summary}\" with rows {drawn}"
            : $"rows {drawn} while {state}, not {string.Join(",", expected)}";
    }
}
