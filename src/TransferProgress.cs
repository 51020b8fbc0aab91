/*
 * Tracks the progress of a multi-file transfer and reports immutable snapshots to an optional
 * observer. Each file follows a plan of up to two phases, each with its own byte count.
 * TransferProgress keeps one TransferProgressFile record per plan and replaces it with a copy on
 * each Update, Complete or Discard. Begin reports the initial all-queued state. Percentages stop
 * at 99 until completion is marked.
 */
namespace Bellalia;

internal enum TransferProgressPhase { Queued, Encrypting, Uploading, Downloading, Verifying, Complete, Discarded }

internal sealed record TransferProgressFile(
    int Index,
    string Name,
    TransferProgressPhase Phase,
    long ProcessedBytes,
    long TotalBytes,
    long PhaseBytes,
    long PhaseTotalBytes,
    TransferFile? RestoredFile = null)
{
    /// <summary>
    /// Shows 100 only in the Complete phase, even when ProcessedBytes already equals TotalBytes.
    /// </summary>
    public int Percent => TransferProgressSnapshot.PercentOf(ProcessedBytes, TotalBytes, Phase is TransferProgressPhase.Complete);
}

internal sealed record TransferProgressSnapshot(IReadOnlyList<TransferProgressFile> Files, int? ActiveIndex)
{
    public int CompletedFiles => Files.Count(file => file.Phase is TransferProgressPhase.Complete);
    public long ProcessedBytes => Files.Sum(file => file.ProcessedBytes);
    public long TotalBytes => Files.Sum(file => file.TotalBytes);
    /// <summary>
    /// Reaches 100 only when the list is non-empty and every file is Complete, so a single
    /// Discarded file keeps the total at 99 or below.
    /// </summary>
    public int Percent => PercentOf(ProcessedBytes, TotalBytes, Files.Count > 0 && CompletedFiles == Files.Count);

    /// <summary>
    /// Example: 50 of 200 gives 25, 200 of 200 without completion gives 99, and a total of 0 gives
    /// 0.
    /// </summary>
    internal static int PercentOf(long processed, long total, bool complete)
    {
        if (complete)
            return 100;

        return total is 0
            ? 0
            : Math.Min(99, (int)((double)processed / total * 100));
    }
}

internal sealed record TransferProgressPlan(
    string Name,
    TransferProgressPhase FirstPhase,
    long FirstBytes,
    TransferProgressPhase LastPhase = TransferProgressPhase.Queued,
    long LastBytes = 0);

internal sealed class TransferProgress
{
    private IReadOnlyList<TransferProgressPlan> plans;
    private IProgress<TransferProgressSnapshot>? observer;
    private readonly TransferProgressFile[] files;

    public TransferProgress(IReadOnlyList<TransferProgressPlan> plans, IProgress<TransferProgressSnapshot>? observer)
    {
        this.plans = plans;
        this.observer = observer;
        // TotalBytes covers both phases; checked makes an overflowing sum throw OverflowException.
        files = plans.Select((plan, index) => new TransferProgressFile(
            index,
            plan.Name,
            TransferProgressPhase.Queued,
            0,
            checked(plan.FirstBytes + plan.LastBytes),
            0,
            plan.FirstBytes)).ToArray();
    }

    public void Begin() =>
        Publish();

    public void Update(int index, TransferProgressPhase phase, long bytes, string? name = null)
    {
        // With no observer, nothing is recorded, so files keeps its initial state.
        if (observer is null)
            return;

        var plan = plans[index];
        var file = files[index];
        var firstPhase = phase == plan.FirstPhase;
        if (!firstPhase && phase != plan.LastPhase)
            throw new InvalidOperationException("The reported phase is outside of the transfer plan.");

        // Example: with FirstBytes 100 and LastBytes 50, a last-phase report of 80 clamps to 50,
        // giving ProcessedBytes 150.
        var total = firstPhase ? plan.FirstBytes : plan.LastBytes;
        var processed = Math.Clamp(bytes, 0, total);
        var updated = file with
        {
            Name = name ?? file.Name,
            Phase = phase,
            PhaseBytes = processed,
            PhaseTotalBytes = total,
            ProcessedBytes = (firstPhase ? 0 : plan.FirstBytes) + processed
        };
        // Record equality skips reporting repeated identical updates.
        if (updated == file)
            return;

        files[index] = updated;
        // Only this call sets ActiveIndex; every other report passes null.
        Publish(index);
    }

    public void Complete(int index, TransferFile? restoredFile = null)
    {
        if (observer is null)
            return;

        var file = files[index];
        // PhaseBytes is filled to the total of whichever phase was last reported.
        files[index] = file with
        {
            Name = restoredFile?.Name ?? file.Name,
            Phase = TransferProgressPhase.Complete,
            RestoredFile = restoredFile,
            ProcessedBytes = file.TotalBytes,
            PhaseBytes = file.PhaseTotalBytes
        };
        Publish();
    }

    /// <summary>
    /// Unlike the other mutators, this updates the array even without an observer; Publish then
    /// reports nothing.
    /// </summary>
    public void Discard(int index)
    {
        var file = files[index];
        files[index] = file with
        {
            Phase = TransferProgressPhase.Discarded,
            RestoredFile = null
        };
        Publish();
    }

    public void DiscardCompleted()
    {
        if (observer is null)
            return;

        var changed = false;
        for (var index = 0; index < files.Length; index++)
        {
            if (files[index].Phase is not TransferProgressPhase.Complete)
                continue;

            files[index] = files[index] with
            {
                Phase = TransferProgressPhase.Discarded,
                RestoredFile = null
            };
            changed = true;
        }
        // Sends one report for the whole batch, and none when nothing was Complete.
        if (changed)
            Publish();
    }

    /// <summary>
    /// The clone keeps later writes to files from changing snapshots already reported.
    /// </summary>
    private void Publish(int? activeIndex = null) =>
        observer?.Report(new TransferProgressSnapshot(Array.AsReadOnly((TransferProgressFile[])files.Clone()), activeIndex));
}
