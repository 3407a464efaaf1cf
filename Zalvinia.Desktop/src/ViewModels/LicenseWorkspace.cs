/*
 * Drives the licensing screen. It collects an email address, an intended use and acceptance of the
 * terms, and runs a two-step email verification through the account session. On success it records
 * the use chosen at request time in the local license store. Commands go through Run, which lets
 * one operation run at a time via Busy and turns exceptions into Message. Refresh runs on its own
 * task and throttles itself to once every 30 seconds unless forced. Usability combines the stored
 * license evaluation with verified account claims. NotifyState re-announces every derived property
 * after each operation.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using Microsoft.Win32;
using Zalvinia.Licensing;

namespace Zalvinia.Desktop.ViewModels;

public sealed class LicenseWorkspace : Observable, IDisposable
{
    private readonly LicenseLocalStore store;
    private readonly AccountClient client;
    /// <summary>
    /// True only when at least one account key was supplied; RequestCode refuses to send anything
    /// otherwise.
    /// </summary>
    private readonly bool configured;
    private readonly AccountLocalSession account;
    private readonly LicenseSession license;
    /// <summary>
    /// The pending challenge from the last code request. It is cleared on success, or when the
    /// email or intended use changes, so a code is only verified against the details it was sent
    /// for.
    /// </summary>
    private AccountChallenge? challenge;
    private string email = "", code = "", holder = "", message = "", documentName = "LICENSE-PLANS", use = "Personal, non-commercial";
    private bool accepted;
    private bool busy;
    /// <summary>
    /// Last task started by Run; Drain awaits it together with refreshOperation.
    /// </summary>
    private Task operation = Task.CompletedTask;
    private Task refreshOperation = Task.CompletedTask;
    /// <summary>
    /// Earliest time another code may be requested. It is set before the request is sent, so a
    /// failed request still starts the countdown.
    /// </summary>
    private DateTimeOffset resendAfter;
    /// <summary>
    /// The use captured when the code was requested; VerifyCode stores this value, not the current
    /// selection.
    /// </summary>
    private LicenseUse challengeUse;
    /// <summary>
    /// Throttle for non-forced refreshes; MinValue lets the first one through.
    /// </summary>
    private DateTime nextRefresh = DateTime.MinValue;
    public event Action? Changed;

    public LicenseWorkspace(string folder) : this(folder, new AccountClient(), AccountProtocol.PinnedKeys())
    {
    }

    internal LicenseWorkspace(string folder, AccountClient client,
        IReadOnlyList<LicensePublicKey> accountKeys)
    {
        this.client = client;
        configured = accountKeys.Count > 0;
        // The store is built first because the account session needs store.Device; the license
        // session only evaluates the store when asked.
        store = new(LicenseLocalStore.PinnedKeys(), folder);
        account = new(Path.Combine(folder, "Account"), client, accountKeys,
            store.Device, LegalDocuments.AgreementDigest);
        license = new(() => store.Evaluate());
        RequestCodeCommand = Command(RequestCode);
        VerifyCodeCommand = Command(VerifyCode);
        SignOutCommand = Command(async () =>
        {
            await account.SignOutAsync();
            await Refresh(true);
            Message = "Signed out. Saved profiles, results and exports remain available.";
        });
        ExportRequestCommand = Command(ExportRequest);
        ImportActivationCommand = Command(ImportActivation);
        ImportRevocationsCommand = Command(ImportRevocations);
    }

    /// <summary>
    /// InvalidateChallenge runs only when Set reports a real change, so assigning the same address
    /// keeps the pending code.
    /// </summary>
    public string Email { get => email; set { if (Set(ref email, value)) InvalidateChallenge(); } }
    public string Code { get => code; set => Set(ref code, value); }
    public string Holder { get => holder; set => Set(ref holder, value); }
    public string IntendedUse
    {
        get => use;
        // Null or a value not listed in Uses is ignored silently, and the previous choice stays.
        set { if (value is not null && Uses.Contains(value) && Set(ref use, value)) InvalidateChallenge(); }
    }
    public IReadOnlyList<string> Uses { get; } = new[]
    {
        "Personal, non-commercial", "Commercial or organizational"
    };
    public bool Accepted { get => accepted; set => Set(ref accepted, value); }
    public bool Busy
    {
        get => busy;
        private set { Set(ref busy, value); Notify(nameof(IsIdle)); }
    }
    public bool IsIdle => !Busy;
    /// <summary>
    /// Expiry is checked against the clock on every read, so this becomes false without any event;
    /// Refresh and NotifyState re-announce it.
    /// </summary>
    public bool HasChallenge => challenge is not null && challenge.ExpiresUtc > DateTimeOffset.UtcNow;
    public bool CanRequestCode => !Busy && DateTimeOffset.UtcNow >= resendAfter;
    public string RequestCodeLabel
    {
        get
        {
            if (DateTimeOffset.UtcNow >= resendAfter) return "Send verification code";
            // Rounds up so the label never shows zero early: 12.3 seconds remaining gives "Resend
            // in 13s".
            int seconds = (int)Math.Ceiling((resendAfter - DateTimeOffset.UtcNow).TotalSeconds);
            return $"Resend in {seconds}s";
        }
    }
    public bool Configured => configured;
    public string Message { get => message; private set => Set(ref message, value); }
    public IReadOnlyList<string> Documents => LegalDocuments.Names;
    public string DocumentName
    {
        get => documentName;
        set { if (value is not null && Set(ref documentName, value)) Notify(nameof(DocumentText)); }
    }
    public string DocumentText => LegalDocuments.Read(DocumentName);
    /// <summary>
    /// Account claims are passed only while the account session is usable; otherwise the gate sees
    /// null.
    /// </summary>
    public LicenseEvaluation Evaluation => AccountProtocol.Gate(
        license.Current, account.Current.CanUse ? account.Current.Claims : null,
        DateTimeOffset.UtcNow);
    public bool CanPractice => Evaluation.CanUse;
    public string Status => Configured ? Evaluation.Message :
        "Account service setup is pending for this release candidate.";
    public string AccountStatus => account.Current.CanUse
        ? "Verified: " + account.Current.Claims.Email
        : "No verified account is signed in.";
    public string PlanSummary => license.Current.Claims?.Plan.ToString()
        ?? "Personal Free after verified registration";

    public ICommand RequestCodeCommand { get; }
    public ICommand VerifyCodeCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand ExportRequestCommand { get; }
    public ICommand ImportActivationCommand { get; }
    public ICommand ImportRevocationsCommand { get; }

    public async Task Initialize()
    {
        await account.LoadAsync();
        await license.RefreshAsync();
        NotifyState();
    }

    /// <summary>
    /// The second callback puts errors raised by the command wrapper itself into Message.
    /// </summary>
    private AsyncCommand Command(Func<Task> action) => new(_ => Run(action),
        error => Message = error.Message);

    private Task Run(Func<Task> action)
    {
        // A command started while another runs is dropped, not queued, and returns an already
        // completed task.
        if (Busy) return Task.CompletedTask;
        Busy = true; Message = "";
        // The task is kept so Drain can wait for it.
        return operation = RunCore(action);
    }

    private async Task RunCore(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception error)
        {
            Message = error.Message;
        }
        finally
        {
            // Runs on success and failure alike, so Busy never stays stuck and the view is
            // refreshed either way.
            Busy = false;
            NotifyState();
        }
    }

    public Task Drain() => Task.WhenAll(operation, refreshOperation);

    private void InvalidateChallenge()
    {
        // No-op without a pending challenge, so editing fields before any request neither clears
        // Code nor shows the message.
        if (challenge is null) return;
        challenge = null; Code = "";
        Message = "Email or intended use changed. Request a new code for these details.";
        NotifyState();
    }

    /// <summary>
    /// Anything other than the second entry in Uses maps to PersonalNonCommercial.
    /// </summary>
    private LicenseUse DeclaredUse => IntendedUse == Uses[1] ? LicenseUse.Commercial : LicenseUse.PersonalNonCommercial;

    private async Task RequestCode()
    {
        if (!Configured)
        {
            Message = "The publisher must deploy the ZALVINIA verification service and pin its public key before registration is enabled. No email was sent.";
            return;
        }
        if (!Accepted)
        {
            Message = "Read and accept the supplied license and plan terms before requesting a code.";
            return;
        }
        if (DateTimeOffset.UtcNow < resendAfter)
        {
            Message = "Wait for the resend countdown before requesting another email.";
            return;
        }
        // Assigning through the Email property means that, if normalizing changes the text, any
        // earlier challenge is invalidated before a new one is requested.
        Email = AccountProtocol.NormalizeEmail(Email.Trim());
        // The 60-second countdown starts before the await, so a slow or failing request still
        // blocks immediate resends.
        resendAfter = DateTimeOffset.UtcNow.AddSeconds(60);
        challengeUse = DeclaredUse;
        NotifyState();
        // If this throws, RunCore reports it in Message and challenge keeps its earlier value.
        challenge = await account.RequestCodeAsync(Email, DeclaredUse, Accepted);
        Code = "";
        Message = challenge.Message + " Check mail from support@velvalix.com. Codes expire in ten minutes.";
        Notify(nameof(HasChallenge));
    }

    private async Task VerifyCode()
    {
        // HasChallenge also rejects expired challenges, and that check is what makes the
        // null-forgiving use of challenge below hold.
        if (!HasChallenge) { Message = "Request a new verification code; the earlier code is missing or expired."; return; }
        if (!Accepted) { Message = "Accept the terms before completing verification."; return; }
        AccountEvaluation evaluation = await account.VerifyAsync(challenge!, Code.Trim(),
            AccountProtocol.NewRequestId());
        if (!evaluation.CanUse)
        {
            Message = evaluation.Message;
            return;
        }
        // Account proof is necessary for free personal learning and for
        // commercial entitlements, even when the organization does not yet
        // have a signed active commercial certificate.
        await license.ChangeAsync(() => store.Accept(challengeUse));
        // Code and challenge are cleared only after the license store has accepted the use; a
        // failure there leaves them for a retry.
        Code = "";
        challenge = null;
        Message = "Email verified. Personal learning is free; commercial use also requires an active signed certificate.";
    }

    public Task Refresh(bool force = false)
    {
        Notify(nameof(CanRequestCode)); Notify(nameof(RequestCodeLabel));
        Notify(nameof(HasChallenge));
        // An in-flight refresh is returned even when force is true, so two refreshes never
        // overlap. Non-forced calls are also skipped while a command is busy or before
        // nextRefresh.
        if (!refreshOperation.IsCompleted ||
            (!force && (Busy || DateTime.UtcNow < nextRefresh)))
            return refreshOperation;
        // A refresh at 10:00:00 blocks non-forced refreshes until 10:00:30.
        nextRefresh = DateTime.UtcNow.AddSeconds(30);
        return refreshOperation = RefreshCore(force);
    }

    private async Task RefreshCore(bool force)
    {
        try
        {
            // Errors from either step are shown in Message instead of propagating. State is
            // re-announced in every case.
            await account.RefreshAsync(force);
            await license.RefreshAsync();
        }
        catch (Exception error) { Message = error.Message; }
        finally { NotifyState(); }
    }

    private async Task ExportRequest()
    {
        // The exported proof comes from the verified account, so export needs a usable session.
        if (!account.Current.CanUse)
        {
            Message = "Verify your email before exporting an account-linked activation request.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Holder))
        {
            Message = "Enter the licensee name first.";
            return;
        }
        string proof = await account.ExportProofAsync();
        LicenseRequest request = store.Request(Holder, proof);
        SaveFileDialog dialog = new()
        {
            Title = "Save ZALVINIA activation request",
            Filter = "Activation request (*.typrequest)|*.typrequest",
            FileName = "Zalvinia.typrequest"
        };
        // Cancelling the dialog ends quietly; Run has already cleared Message.
        if (dialog.ShowDialog() != true) return;
        await File.WriteAllTextAsync(dialog.FileName,
            JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
        Message = "Request saved. Send it to support@velvalix.com through your chosen email application. No mail was sent automatically.";
    }

    private async Task ImportActivation()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Import ZALVINIA activation",
            Filter = "Signed activation (*.typactivation;*.typlicense)|*.typactivation;*.typlicense"
        };
        if (dialog.ShowDialog() != true) return;
        // Files over 524,288 bytes are refused before reading. The exception reaches RunCore and
        // becomes the message.
        if (new FileInfo(dialog.FileName).Length > 512 * 1024) throw new
            InvalidDataException("The activation document is too large.");
        string content = await File.ReadAllTextAsync(dialog.FileName);
        await license.ChangeAsync(() => store.ImportActivation(content));
        // Shows the evaluation after the change, whatever the import accepted.
        Message = Evaluation.Message;
    }

    private async Task ImportRevocations()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Import signed revocation list",
            Filter = "Signed revocations (*.typrevocations)|*.typrevocations"
        };
        if (dialog.ShowDialog() != true) return;
        // Same 524,288-byte limit as activations, checked before the file is read.
        if (new FileInfo(dialog.FileName).Length > 512 * 1024) throw new
            InvalidDataException("The revocation document is too large.");
        string content = await File.ReadAllTextAsync(dialog.FileName);
        await license.ChangeAsync(() => store.ImportRevocations(content));
        Message = Evaluation.Message;
    }

    private void NotifyState()
    {
        // Lists every computed property that depends on time, account or license state; add new
        // derived properties here.
        foreach (string name in new[]
        {
            nameof(Status), nameof(AccountStatus), nameof(PlanSummary),
            nameof(CanPractice), nameof(HasChallenge), nameof(CanRequestCode), nameof(RequestCodeLabel)
        }) Notify(name);
        // Raised after the property notifications, so listeners see the updated values.
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Only the account client is disposed. Running operations are not awaited here; Drain does
        // that.
        client.Dispose();
    }

}
