using System;
using System.IO;
using System.Text;
using LicenseCore;
using static DICOMView.L;

namespace DICOMView;

/// <summary>What DICOMView may do: without a license (personal computers), for trial, or with a license.</summary>
internal abstract record LicenseState
{
    /// <summary>True with a valid license, during the trial and in the students edition.</summary>
    public bool CanUse => this is Licensed or Trial or StudentsEdition;

    /// <summary>License of this computer, personal or for a university.</summary>
    public sealed record Licensed(License License) : LicenseState;

    /// <summary>Trial: DaysLeft is how many of the fifteen days are still left.</summary>
    public sealed record Trial(int DaysLeft) : LicenseState;

    /// <summary>Trial not started yet.</summary>
    public sealed record TrialNotStarted : LicenseState;

    /// <summary>Trial over: a license is required.</summary>
    public sealed record TrialExpired : LicenseState;

    /// <summary>License issued for another computer.</summary>
    public sealed record OtherComputer(License License) : LicenseState;

    /// <summary>Students edition: no license needed.</summary>
    public sealed record StudentsEdition : LicenseState;
}

/// <summary>Current state of DICOMView, evaluated at application start and after every activation;
/// all the user marks come from here.</summary>
internal sealed class LicenseManager : Observable
{
    public static LicenseManager Shared { get; } = new();

    /// <summary>Clock, replaceable in tests.</summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    LicenseState _state = new LicenseState.TrialNotStarted();
    /// <summary>
    /// Dependent properties are raised only when the state actually changes, because Set returns
    /// false for an equal value.
    /// </summary>
    public LicenseState State { get => _state; private set { if (!Set(ref _state, value)) return; Raise(nameof(CanUseApp)); Raise(nameof(License)); Raise(nameof(StatusText)); } }

    /// <summary>True when the application may be used in the current state.</summary>
    public bool CanUseApp => State.CanUse;

    /// <summary>Folder where the license file is saved.</summary>
    public static string Folder => AppPaths.DataFolder;
    /// <summary>Path of the license file.</summary>
    public static string FilePath => Path.Combine(Folder, "licenza.txt");

    /// <summary>
    /// The state is computed once when Shared is created, so the first read already reflects the
    /// saved license or trial.
    /// </summary>
    LicenseManager() => Refresh();

    /// <summary>Loads and checks the license again. Called at start-up and after activation.</summary>
    public void Refresh()
    {
        // The students edition skips both the license file and the trial record.
        if (EditionInfo.IsStudents) { State = new LicenseState.StudentsEdition(); return; }
        try
        {
            // Any failure reading or verifying the file falls through to the trial state instead
            // of stopping start-up; a file that does not verify counts as no license.
            if (File.Exists(FilePath))
                if (Verify(File.ReadAllText(FilePath)) is { } l)
                {
                    // A signed license for another computer is kept as OtherComputer rather than
                    // ignored, so the status line can show its number.
                    State = l.IsValidOn(ThisMachine.Fingerprint) ? new LicenseState.Licensed(l) : new LicenseState.OtherComputer(l);
                    return;
                }
        }
        catch { }
        State = TrialState(Now());
    }

    /// <summary>The fifteen days of the saved trial: the clock never turns back. <paramref name="now"/> is the current moment, given as a parameter so the days can be calculated without a real clock.</summary>
    public static LicenseState TrialState(DateTimeOffset now)
    {
        // With nothing saved the trial has not started; this check never creates a record, only
        // StartTrial does.
        if (TrialStore.Load() is not { } r) return new LicenseState.TrialNotStarted();
        // The later of the current moment and the saved one is kept, so moving the clock back
        // never gains days: after being seen at day 16, a clock set to day 2 still counts from day
        // 16.
        var lastSeen = now > r.LastSeen ? now : r.LastSeen;
        // LastSeen is written back on every evaluation, so the furthest moment ever seen survives
        // the next start even if the clock is then turned back.
        TrialStore.Save(r with { LastSeen = lastSeen });
        // Calendar days in local time, not elapsed hours: a trial started at 23:00 loses its first
        // day at midnight. Example: start on day 1, last seen 14 days later gives 15 - 14 = 1 left
        // (last day); 15 days later gives 0, which is expired.
        int left = 15 - (lastSeen.LocalDateTime.Date - r.Start.LocalDateTime.Date).Days;
        return left > 0 ? new LicenseState.Trial(left) : new LicenseState.TrialExpired();
    }

    /// <summary>Start the trial: from now on, the 15 days are counted from this moment.</summary>
    public void StartTrial()
    {
        // A record that already exists is left untouched, so calling this again cannot move the
        // start date forward and restart the fifteen days.
        if (TrialStore.Load() is null) { var now = Now(); TrialStore.Save(new TrialRecord(now, now)); }
        Refresh();
    }

    /// <summary>The verified license in the text, if valid; otherwise no license.</summary>
    public static License? Verify(string text)
        => LicenseCodec.PublicKey("Wud6iJQPazlSRFRwBO1IkVHkzzRRQY6wXJGLbGgUZ+M=") is { } pk ? LicenseCodec.Verify(text, pk) : null;

    /// <summary>License of this computer, or null when no valid license has been entered.</summary>
    public License? License => State is LicenseState.Licensed s ? s.License : null;

    /// <summary>Verifies the license and saves it if it is valid: null if accepted, a message explaining the problem otherwise.</summary>
    public string? Activate(string text)
    {
        License? l = Verify(text); byte[]? code;
        // The code is extracted as well as verified because the saved file is rebuilt from it
        // below; a text that verifies but yields no code is refused the same way.
        if (l is null || (code = LicenseCodec.ExtractCode(text)) is null)
            return T("The license code is not valid. Make sure you copied all of it, including the lines starting with DV1-.");
        // The license is checked against this computer before saving, so a license for another
        // machine is never written over the current file.
        if (!l.IsValidOn(ThisMachine.Fingerprint))
            return F("This license was issued for another computer (code {0}); the code of this computer is {1}. Each license is valid for one computer only: to transfer it, write to {2}.", l.MachineCode!, ThisMachine.Code, "info@vendor.example");
        // The saved document is rebuilt in a standard form with the platform's line endings,
        // rather than storing the pasted text as it was typed.
        string doc = LicenseCodec.Document(l, LicenseCodec.FormatCode(code)).Replace("\n", Environment.NewLine);
        try { Directory.CreateDirectory(Folder); File.WriteAllText(FilePath, doc); }
        catch (Exception ex) { return F("Unable to save the license: {0}", ex.Message); }
        // The state is read again from the file just written, so what is shown is what will load
        // at the next start.
        Refresh();
        return null;
    }

    /// <summary>Opens the purchase page in the browser.</summary>
    public void OpenStore() => Platform.OpenUrl(Product.PurchaseUrl);

    /// <summary>A line describing the current state.</summary>
    public string StatusText => State switch {
        LicenseState.Licensed { License.Kind: LicenseKind.Site } s => F("School license of {0} – no. {1}", s.License.Licensee, s.License.SerialString),
        LicenseState.Licensed s                => F("Licensed to {0} – license no. {1}", s.License.Licensee, s.License.SerialString),
        LicenseState.StudentsEdition           => T("Free for personal use (patients and students)"),
        LicenseState.Trial { DaysLeft: 1 }     => T("Trial version – last day"),
        LicenseState.Trial t                   => F("Trial version – {0} days left", t.DaysLeft),
        LicenseState.TrialNotStarted           => T("Trial not started"),
        LicenseState.TrialExpired              => T("Trial period ended"),
        LicenseState.OtherComputer o           => F("License no. {0} belongs to another computer", o.License.SerialString),
        _                                      => "" };
}

/// <summary>Integration tests: COVER the license and trial without touching the registry or internet, with a key generated for the test and a copy of the trial record so the real one is not deleted.</summary>
internal static class SelfTest
{
    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise, and writes one OK or ERR line per check
    /// to the output.
    /// </summary>
    public static int Run(System.IO.TextWriter output)
    {
        var failures = 0;
        void ok(bool condition, string name, Object? detail = null)
        {
            output.WriteLine(condition ? "OK  " + name : "ERR " + name + " " + detail);
            if (!condition) failures++;
        }

        // Computer code: stable, readable, and accepts the code typed by hand (lowercase, spaces)
        var fp = MachineCode.Fingerprint("TEST-UUID-1", "PC");
        var cod = MachineCode.Format(fp);
        var back = MachineCode.Parse(cod);
        ok(back is not null && back.AsSpan().SequenceEqual(fp),
           "Computer code round trip (" + cod + ")");
        var back2 = MachineCode.Parse(cod.ToLowerInvariant().Replace("-", " "));
        ok(back2 is not null && back2.AsSpan().SequenceEqual(fp), "Computer code accepts lowercase/spaces");
        // Changing one character of the code must make Parse fail, so typing mistakes are caught
        // before a license is requested.
        var corrupt = cod.ToCharArray(); corrupt[2] = corrupt[2] == 'A' ? 'B' : 'A';
        ok(MachineCode.Parse(new string(corrupt)) is null, "Computer code typo rejected");
        // A formatted code has 19 characters.
        ok(ThisMachine.Code.Length == 19, "Code of this computer: " + ThisMachine.Code);

        // Generate a key, issue a license the app will accept (public part embedded)
        var seed = Ed25519.NewSeed();
        // The issue date is fixed by a day offset, so the signed content is identical on every
        // run.
        var test = new License(LicenseKind.Perpetual, License.RandomSerial(), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(2465),
                               ThisMachine.Fingerprint, "Studio Prova – Città");
        var codice = LicenseCodec.Sign(test, seed);
        var doc = LicenseCodec.Document(test, codice);
        var pub = Ed25519.PublicKey(seed);
        var verificato = LicenseCodec.Verify(doc, pub);
        ok(verificato == test, "License document verifies");
        ok(LicenseCodec.Verify(codice.ToLowerInvariant(), pub) == test, "License accepts lowercase");

        // Another key must be refused (the license has been forged)
        var other = Ed25519.PublicKey(Ed25519.NewSeed());
        ok(LicenseCodec.Verify(doc, other) is null, "License from another key rejected");

        // Modified code must be refused
        var modificato = codice.ToCharArray();
        // Swapping the middle character breaks the signature; Z and Y are chosen so that the
        // character always changes.
        var indice = modificato.Length / 2; modificato[indice] = modificato[indice] == 'Z' ? 'Y' : 'Z';
        ok(LicenseCodec.Verify(new string(modificato), pub) is null, "Tampered license rejected");

        // Invented code rejected
        ok(LicenseCodec.Verify("DV1-AAAAA-BBBBB", pub) is null, "Invented code rejected");

        // The license is for this computer, not for another
        var altra = MachineCode.Fingerprint("OTHER", "PC");
        ok(!altra.AsSpan().SequenceEqual(ThisMachine.Fingerprint), "License for another computer has a different fingerprint");

        // Public key embedded in the application
        ok(LicenseCodec.PublicKey("Wud6iJQPazlSRFRwBO1IkVHkzzRRQY6wXJGLbGgUZ+M=") is not null, "Embedded public key is valid");

        // Site license: same computer code on any computer (for example on test servers), not machine-bound
        var sede = new License(LicenseKind.Site, License.RandomSerial(), test.Issued, License.AnyMachine,
                               "Università di Prova – Dipartimento");
        var codiceSede = LicenseCodec.Sign(sede, seed);
        ok(LicenseCodec.Verify(LicenseCodec.Document(sede, codiceSede), pub) == sede, "Site license verifies");
        // A site license uses AnyMachine, so it is valid both on this computer and on the other
        // fingerprint.
        ok(sede.IsValidOn(ThisMachine.Fingerprint) && sede.IsValidOn(altra), "Site license valid on any computer");
        ok(!(test with { Machine = altra }).IsValidOn(ThisMachine.Fingerprint), "Single-computer license refused on another computer");

        // How the trial is counted: it starts on the first launch and is not restarted by
        // reinstalling, moving the clock or changing the user. Uses a temporary namespace, so the
        // computer's real record is not deleted, and restores everything afterwards.
        TrialStore.Namespace = ".selftest";
        TrialStore.ResetAll();
        try
        {
            var giorno = TimeSpan.FromDays(1);
            var ora = DateTimeOffset.Now;
            ok(LicenseManager.TrialState(ora) is LicenseState.TrialNotStarted, "Trial not started");   // nothing saved: the first launch starts the trial
            TrialStore.Save(new TrialRecord(ora, ora));
            ok(LicenseManager.TrialState(ora) == new LicenseState.Trial(15), "Trial day 1: 15 days left");
            // Day 15 counts 14 days from the start, leaving 1.
            ok(LicenseManager.TrialState(ora + 14 * giorno) == new LicenseState.Trial(1), "Trial day 15: last day");
            ok(LicenseManager.TrialState(ora + 15 * giorno) is LicenseState.TrialExpired, "Trial expired after 15 days");
            // After a later day has been seen, an earlier moment still finds the trial expired,
            // because the later LastSeen was saved.
            ok(LicenseManager.TrialState(ora + giorno) is LicenseState.TrialExpired, "Clock moved back does not reopen the trial");

            TrialStore.RemoveUserCopies();                          // user copy (registry or file) removed by the installer or by the user
            ok(LicenseManager.TrialState(ora + giorno) is LicenseState.TrialExpired, "Reinstall (registry and user file deleted) keeps expiry");

            // Once the user copies and the shared file are removed, expiry can only come from the
            // copy that is left.
            TrialStore.RemoveUserCopies(); TrialStore.RemoveSharedFile();   // only the Credential Manager copy left
            var trovato = LicenseManager.TrialState(ora + 16 * giorno);
            ok(trovato is LicenseState.TrialExpired, "Only the Credential Manager copy left: expiry kept", trovato);

            TrialStore.ResetAll();
            TrialStore.Save(new TrialRecord(ora, ora));
            var codificato = TrialStore.Encode(new TrialRecord(ora, ora));
            var parti = Encoding.UTF8.GetString(Convert.FromBase64String(codificato)).Split('|');
            // The start is moved 30 days later without recomputing the MAC, so Decode must reject
            // it.
            parti[0] = (long.Parse(parti[0]) + 30L * 24 * 3600).ToString();      // forging a new record without its MAC
            ok(TrialStore.Decode(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("|", parti)))) is null, "Forged trial record rejected");
            var dopo = LicenseManager.TrialState(ora);
            ok(dopo == new LicenseState.Trial(15), "Trial unaffected by forged copies", dopo);

            // The HardwareId is restored right after encoding so that the later checks run with
            // this computer's identity.
            TrialStore.HardwareId = "ANOTHER-PC";                   // copy taken from another computer does not work here
            var altroPC = TrialStore.Encode(new TrialRecord(ora + 10 * giorno, ora + 10 * giorno));
            TrialStore.HardwareId = ThisMachine.HardwareId;
            ok(TrialStore.Decode(altroPC) is null, "Trial record from another computer rejected");
        }
        finally { TrialStore.ResetAll(); TrialStore.Namespace = ""; }

        output.WriteLine(failures == 0 ? "All checks passed." : failures + " check(s) failed.");
        return failures == 0 ? 0 : 1;
    }
}
