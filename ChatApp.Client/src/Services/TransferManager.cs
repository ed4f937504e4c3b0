/*
 * Queues uploads and downloads as jobs saved to transfers.json, runs each on a background task,
 * and reports progress on the message view-models. Three semaphore slots limit how many run at
 * once. One lock guards the job list, the running cancellation sources, the view-models and the
 * record of finished downloads. Run registers a cancellation source per message so that Pause and
 * CancelAsync can stop the task; Finish drops the job on success or on a fatal failure. Uploads
 * hash the file, call init, send chunks from the server's NextChunk and then complete; downloads
 * append to a .part file through a Range request, check SHA-256 and rename it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using ChatApp.Client.ViewModels;
using ChatApp.Shared;

namespace ChatApp.Client.Services;

/// <summary>
/// Runs file transfers, up to three at a time, over the API client's transfer connection, in chunks with resume support.
/// </summary>
public sealed class TransferManager
{
    /// <summary>
    /// Sizes the semaphore. Jobs beyond this count wait in Run's WaitAsync, and a pause or cancel
    /// while waiting ends that wait with OperationCanceledException.
    /// </summary>
    private const int MaxParallel = 3;
    private readonly ApiClient _api;
    private readonly SemaphoreSlim _slots = new(MaxParallel);
    private readonly string _jobsFile;
    private readonly string _downloadsFile;
    /// <summary>
    /// Guards _jobs, _running, _vms and _downloads, and the writes of both JSON files.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<TransferJob> _jobs;
    /// <summary>
    /// One cancellation source for each message whose task has been started and has not yet ended;
    /// Run returns early for a message already here, so one job never gets two tasks.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _running = [];
    /// <summary>
    /// View-models keyed by message id, held while a job exists for that message; Finish and
    /// CancelAsync remove them.
    /// </summary>
    private readonly Dictionary<Guid, MessageViewModel> _vms = [];
    private readonly Dictionary<Guid, string> _downloads;

    public TransferManager(ApiClient api, Guid userId)
    {
        _api = api;
        var dir = AppPaths.UserDir(userId);
        _jobsFile = Path.Combine(dir, "transfers.json");
        _downloadsFile = Path.Combine(dir, "downloads.json");
        // Jobs left from an earlier session are only loaded here, not started; ResumeAll starts
        // them.
        _jobs = JsonFile.Load(_jobsFile, () => new List<TransferJob>());
        _downloads = JsonFile.Load(_downloadsFile, () => new Dictionary<Guid, string>());
    }

    /// <summary>Where the file was saved, if it has been downloaded before and still exists.</summary>
    public string? DownloadedPath(Guid fileId)
    {
        // A path is returned only while the file still exists, so a deleted download reads as not
        // downloaded even though its entry stays.
        lock (_gate) return _downloads.TryGetValue(fileId, out var p) && File.Exists(p) ? p : null;
    }

    /// <summary>
    /// The dictionary is saved under the lock, so a download finishing at the same time is either
    /// cleared with the rest or added after the save.
    /// </summary>
    public void ClearDownloadHistory()
    {
        lock (_gate) { _downloads.Clear(); JsonFile.Save(_downloadsFile, _downloads); }
    }

    public MessageViewModel? Find(Guid messageId)
    {
        lock (_gate) return _vms.GetValueOrDefault(messageId);
    }

    /// <summary>Uploads interrupted by a crash, in the order they were started, so they can be re-queued.</summary>
    public List<MessageViewModel> PendingUploads(Guid peerId)
    {
        // Jobs with no view-model get one from VmFor, and sorting by SentUtc follows job creation
        // because VmFor sets it from CreatedUtc.
        lock (_gate)
            return _jobs.Where(j => j.Kind == TransferKind.Upload && j.PeerId == peerId)
                        .Select(VmFor).OrderBy(v => v.SentUtc).ToList();
    }

    /// <summary>
    /// Callers must hold _gate. An existing view-model is reused so the UI's instance keeps
    /// receiving updates; otherwise one is built from the saved job, with uploads as Sending and
    /// downloads as Delivered. LocalPath is set only for uploads, since a download's target does
    /// not exist yet.
    /// </summary>
    private MessageViewModel VmFor(TransferJob job)
    {
        if (_vms.TryGetValue(job.MessageId, out var vm)) return vm;
        vm = new MessageViewModel(job.MessageId, job.PeerId, job.Kind == TransferKind.Upload)
        {
            FileName = job.FileName,
            FileSize = job.Size,
            FileId = job.FileId,
            SentUtc = job.CreatedUtc,
            State = job.Kind == TransferKind.Upload ? MessageState.Sending : MessageState.Delivered,
            IsPaused = job.Paused,
        };
        if (job.Kind == TransferKind.Upload) vm.LocalPath = job.LocalPath;
        _vms[job.MessageId] = vm;
        return vm;
    }

    /// <summary>If a job for this message survived a restart, take control of its view-model again.</summary>
    public void Attach(MessageViewModel vm)
    {
        lock (_gate)
        {
            // The given view-model is registered only when none is held and a job exists; if VmFor
            // already built one, that instance keeps the updates and this one receives only the
            // paused flag.
            if (!_vms.ContainsKey(vm.Id) && _jobs.Any(j => j.MessageId == vm.Id))
                _vms[vm.Id] = vm;
            var job = _jobs.FirstOrDefault(j => j.MessageId == vm.Id);
            if (job != null)
                vm.IsPaused = job.Paused;
        }
    }

    /// <summary>Queue an upload. The returned view model belongs to this transfer until it finishes or is cancelled.</summary>
    public MessageViewModel QueueUpload(string path, Guid peerId)
    {
        // The length read here becomes job.Size, which is sent in the init request and sets the
        // length of the last chunk in SendChunksAsync.
        var fi = new FileInfo(path);
        var job = new TransferJob
        {
            Kind = TransferKind.Upload,
            MessageId = Guid.NewGuid(),
            PeerId = peerId,
            FileName = fi.Name,
            Size = fi.Length,
            LocalPath = fi.FullName,
        };
        MessageViewModel vm;
        lock (_gate)
        {
            _jobs.Add(job);
            vm = VmFor(job);
        }
        // Saved before Run so the job is on disk even if the app closes during the transfer.
        SaveJobs();
        Run(job);
        return vm;
    }

    public void QueueDownload(MessageViewModel vm, string targetPath)
    {
        // Without a FileId there is nothing to fetch, so nothing is queued.
        if (vm.FileId is null) return;
        var job = new TransferJob
        {
            Kind = TransferKind.Download,
            MessageId = vm.Id,
            PeerId = vm.PeerId,
            FileId = vm.FileId,
            FileName = vm.FileName ?? "file",
            Size = vm.FileSize,
            Sha256 = vm.Sha256,
            LocalPath = targetPath,
        };
        lock (_gate)
        {
            // A second request for a message that already has a job is ignored, so the first
            // target path stays in effect.
            if (_jobs.Any(j => j.MessageId == vm.Id)) return;
            _jobs.Add(job);
            _vms[vm.Id] = vm;
        }
        vm.TransferText = "Starting…";
        vm.IsTransferring = true;
        SaveJobs();
        Run(job);
    }

    /// <summary>Re-run anything that was in flight when the app last closed; chunks already received are kept.</summary>
    public void ResumeAll()
    {
        List<TransferJob> todo;
        // Paused jobs wait for Resume, and jobs in _running are skipped; Run checks _running again
        // under the lock.
        lock (_gate) todo = _jobs.Where(j => !j.Paused && !_running.ContainsKey(j.MessageId)).ToList();
        foreach (var job in todo) Run(job);
    }

    public void Pause(Guid messageId)
    {
        lock (_gate)
        {
            var job = _jobs.FirstOrDefault(j => j.MessageId == messageId);
            if (job is null) return;
            job.Paused = true;
            // Cancelling ends the transfer loop with OperationCanceledException, while the job
            // stays in _jobs with Paused set, so the .part file or the server's chunks remain for
            // a later resume. Removing the entry now lets Resume start a new task at once.
            if (_running.Remove(messageId, out var cts)) cts.Cancel();
            if (_vms.TryGetValue(messageId, out var vm))
            {
                vm.IsPaused = true;
                vm.IsTransferring = false;
                // A Progress of 42.7, for example, shows as "Paused · 43%".
                vm.TransferText = $"Paused · {vm.Progress:0}%";
            }
        }
        SaveJobs();
    }

    public void Resume(Guid messageId)
    {
        TransferJob? job;
        lock (_gate)
        {
            job = _jobs.FirstOrDefault(j => j.MessageId == messageId);
            if (job is null) return;
            job.Paused = false;
            if (_vms.TryGetValue(messageId, out var vm)) vm.IsPaused = false;
        }
        SaveJobs();
        Run(job);
    }

    public async Task CancelAsync(Guid messageId)
    {
        TransferJob? job;
        MessageViewModel? vm;
        lock (_gate)
        {
            job = _jobs.FirstOrDefault(j => j.MessageId == messageId);
            if (job is null) return;
            _jobs.Remove(job);
            // The job leaves _jobs under the same lock in which its token is cancelled, so the
            // running task's cancellation path never calls Finish for it.
            if (_running.Remove(messageId, out var cts)) cts.Cancel();
            _vms.Remove(messageId, out vm);
        }
        SaveJobs();
        if (vm is not null)
        {
            vm.IsPaused = vm.IsTransferring = false;
            vm.Progress = 0;
        }
        if (job.Kind == TransferKind.Upload)
        {
            if (vm is not null)
            {
                vm.State = MessageState.Failed;
                vm.Error = "Cancelled";
                vm.TransferText = "Cancelled";
            }
            // FileId is set only after init has answered, so an upload cancelled while hashing has
            // no server file to delete.
            if (job.FileId is { } fileId)
                try { await _api.DeleteAsync($"/api/files/{fileId}"); }
                catch (Exception ex) { Log.Error("Cancel upload", ex); }
        }
        else
        {
            if (vm is not null) vm.TransferText = null;
            // Give an in-flight progress callback a moment to finish writing before the file goes.
            await Task.Delay(300);
            // Only the partial file is removed; a file already present at LocalPath is left alone.
            TryDelete(job.LocalPath + ".part");
        }
    }

    /// <summary>
    /// Starts a background task for the job unless one is registered for its message, builds or
    /// reuses its view-model, and on exit removes its own entry from _running.
    /// </summary>
    private void Run(TransferJob job)
    {
        CancellationTokenSource cts;
        MessageViewModel vm;
        lock (_gate)
        {
            if (_running.ContainsKey(job.MessageId)) return;
            cts = new CancellationTokenSource();
            _running[job.MessageId] = cts;
            vm = VmFor(job);
        }
        vm.IsTransferring = true;
        // ??= keeps any text already set, such as "Starting…" from QueueDownload.
        vm.TransferText ??= "Waiting…";

        _ = Task.Run(async () =>
        {
            try
            {
                // Waiting on the token means a job paused or cancelled while queued exits without
                // taking a slot; Release runs only after a slot was taken.
                await _slots.WaitAsync(cts.Token);
                try
                {
                    if (job.Kind == TransferKind.Upload)
                        await UploadAsync(job, vm, cts.Token);
                    else
                        await DownloadAsync(job, vm, cts.Token);
                    // On success the job is dropped and the list saved before the status text is
                    // cleared.
                    Finish(job);
                    vm.TransferText = null;
                }
                finally
                {
                    _slots.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // paused or cancelled by the user
            }
            catch (FatalTransferException ex)
            {
                Log.Info($"Transfer {job.FileName} failed: {ex.Message}");
                // A fatal failure also drops the job so it is not retried. A generic exception
                // keeps it in _jobs for ResumeAll.
                Finish(job);
                vm.TransferText = ex.Message;
                vm.Error = ex.Message;
                if (job.Kind == TransferKind.Upload) vm.State = MessageState.Failed;
                Notify?.Invoke("File transfer failed", $"{job.FileName}: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Most likely a network failure; keep the job so it resumes on the next pass.
                Log.Error($"Transfer {job.FileName}", ex);
                vm.TransferText = "Error: " + ex.Message;
            }
            finally
            {
                lock (_gate)
                {
                    // After a Pause and a Resume, a newer source may be registered under the same
                    // id; removing only its own entry keeps Run from starting a duplicate for that
                    // message.
                    if (_running.TryGetValue(job.MessageId, out var current) && current == cts)
                        _running.Remove(job.MessageId);
                }
                vm.IsTransferring = false;
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Removes the job and its view-model mapping under the lock, then rewrites transfers.json.
    /// </summary>
    private void Finish(TransferJob job)
    {
        lock (_gate)
        {
            _jobs.Remove(job);
            _vms.Remove(job.MessageId);
        }
        SaveJobs();
    }

    private async Task UploadAsync(TransferJob job, MessageViewModel vm, CancellationToken ct)
    {
        // The whole local file is hashed before init, and the hashing progress drives the same
        // Progress value as sending.
        var sha = await HashFileAsync(job.LocalPath, job.Size, p => vm.Progress = p, ct);

        var init = await _api.SendAsync<FileInitResponse>(HttpMethod.Post, "/api/files/init",
            new FileInitRequest(job.PeerId, job.FileName, job.Size, sha, job.MessageId), ct);
        // Kept on the job so CancelAsync can delete the server copy.
        job.FileId = init.FileId;

        // The response's NextChunk is where sending starts, so chunks the server reports as held
        // are not sent again.
        if (!await SendChunksAsync(job, vm, init, ct))
            return;

        // Completing creates the file message on the server.
        var msg = await _api.SendAsync<MessageDto>(HttpMethod.Post, $"/api/files/{init.FileId}/complete", null, ct);
        UploadCompleted?.Invoke(vm, msg);
    }

    /// <returns>False if the server already had the whole file, which can happen after a crash.</returns>
    private async Task<bool> SendChunksAsync(TransferJob job, MessageViewModel vm, FileInitResponse init, CancellationToken ct)
    {
        var buffer = new byte[init.ChunkSize];
        // Done starts at the bytes already held: NextChunk 3 with 1,048,576-byte chunks starts at
        // 3,145,728.
        var meter = new SpeedMeter(job.Size, (long)init.NextChunk * init.ChunkSize);
        Report(vm, meter, "Sending");

        await using var fs = new FileStream(job.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        for (var i = init.NextChunk; i < init.TotalChunks; i++)
        {
            ct.ThrowIfCancellationRequested();
            var offset = (long)i * init.ChunkSize;
            // The last chunk is shorter: with Size 2,500,000 and ChunkSize 1,048,576, chunk 2
            // starts at 2,097,152 and is 402,848 bytes long.
            var len = (int)Math.Min(init.ChunkSize, job.Size - offset);
            fs.Seek(offset, SeekOrigin.Begin);
            await fs.ReadExactlyAsync(buffer.AsMemory(0, len), ct);

            using var content = new ByteArrayContent(buffer, 0, len);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            using var res = await _api.Transfer.PutAsync(_api.Url($"/api/files/{init.FileId}/chunks/{i}"), content, ct);
            // Conflict means the server already holds every chunk, so the caller skips the
            // complete call.
            if (res.StatusCode == System.Net.HttpStatusCode.Conflict) return false;
            // Other error statuses throw a generic exception from ApiClient, which keeps the job
            // for a later resume.
            if (!res.IsSuccessStatusCode) await ThrowForStatus(res);
            meter.Add(len);
            Report(vm, meter, "Sending");
        }
        return true;
    }

    private async Task DownloadAsync(TransferJob job, MessageViewModel vm, CancellationToken ct)
    {
        // One file per download: chunks accumulate here, renamed when complete.
        var partPath = job.LocalPath + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(job.LocalPath)!);
        // The length of an existing .part file is where the Range request starts, so received
        // bytes are not fetched again.
        long resumeFrom = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

        using var req = new HttpRequestMessage(HttpMethod.Get, _api.Url($"/api/files/{job.FileId}/download"));
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);
        using var res = await _api.Transfer.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 416 means the range cannot be served; the partial file is deleted and the job fails
        // for good.
        if (res.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            TryDelete(partPath);
            throw new FatalTransferException("The file is no longer available on the server.");
        }
        if (!res.IsSuccessStatusCode) await ThrowForStatus(res);
        // A download started from the Files window knows no checksum: take the one the server sends.
        job.Sha256 ??= res.Headers.TryGetValues("X-File-Sha256", out var sha) ? sha.First() : null;

        // ContentLength counts only the bytes in this response; without it the remaining expected
        // size is assumed.
        var serverSize = res.Content.Headers.ContentLength ?? (job.Size - resumeFrom);
        // A status other than 206 means the server ignored the range and sent the whole file, so
        // writing restarts with FileMode.Create instead of appending.
        if (res.StatusCode != System.Net.HttpStatusCode.PartialContent) resumeFrom = 0;

        await using (var stream = await res.Content.ReadAsStreamAsync(ct))
        await using (var fs = new FileStream(partPath, resumeFrom == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
        {
            var buffer = new byte[128 * 1024];
            var meter = new SpeedMeter(job.Size, resumeFrom);
            Report(vm, meter, "Receiving");
            while (true)
            {
                var n = await stream.ReadAsync(buffer, ct);
                if (n == 0) break;
                await fs.WriteAsync(buffer.AsMemory(0, n), ct);
                meter.Add(n);
                Report(vm, meter, "Receiving");
            }
        }

        // Checked only for a fresh download, and it fails only when both the announced and the
        // written length differ from job.Size; a short resumed file is caught by the hash check
        // below.
        if (resumeFrom == 0 && serverSize != job.Size && new FileInfo(partPath).Length != job.Size)
            throw new FatalTransferException("Download was incomplete. Try again.");

        vm.TransferText = "Checking…";
        string actual;
        try
        {
            // If hashing throws, including on cancellation, the partial file is deleted, so the
            // next attempt starts from zero.
            actual = await HashFileAsync(partPath, new FileInfo(partPath).Length, _ => { }, ct);
        }
        catch
        {
            TryDelete(partPath);
            throw;
        }
        // When no checksum is known, job.Sha256 is null, this comparison fails, and the file is
        // treated as corrupted.
        if (!string.Equals(actual, job.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(partPath);
            throw new FatalTransferException("The downloaded file is corrupted. Please send it again.");
        }

        // An existing file at the target is deleted first because File.Move without overwrite
        // throws when the destination exists.
        TryDelete(job.LocalPath);
        File.Move(partPath, job.LocalPath);
        vm.LocalPath = job.LocalPath;
        // FileId is set on every download job, since QueueDownload refuses view-models without
        // one.
        lock (_gate) { _downloads[job.FileId!.Value] = job.LocalPath; JsonFile.Save(_downloadsFile, _downloads); }
        DownloadCompleted?.Invoke(vm);

        if (job.MessageId == Guid.Empty) // a forwarded copy
        {
            // The local file is already saved here, so a failed server delete is only logged.
            try { await _api.DeleteAsync($"/api/files/{job.FileId}"); }
            catch (Exception ex) { Log.Error("Delete forwarded copy", ex); }
        }
    }

    private async Task ThrowForStatus(HttpResponseMessage res)
    {
        // Lets callers write await ThrowForStatus(res) as a statement while ApiClient builds the
        // exception from the response.
        throw await _api.ToException(res);
    }

    private static void Report(MessageViewModel vm, SpeedMeter m, string verb)
    {
        // Updates are limited to one every 250 ms, except once Done reaches Total so the final
        // figure is shown.
        if (!m.ShouldReport()) return;
        vm.Progress = m.Percent;
        vm.TransferText = $"{verb} · {Format.Size(m.Done)} of {Format.Size(m.Total)} · {Format.Size((long)m.BytesPerSecond)}/s"
                          + (m.Remaining is { } eta ? " · " + Format.Duration(eta) + " left" : "");
    }

    public static async Task<string> HashFileAsync(string path, long size, Action<double> progress, CancellationToken ct)
    {
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[1 << 20];
        long done = 0;
        var sw = Stopwatch.StartNew();
        int n;
        while ((n = await fs.ReadAsync(buffer, ct)) > 0)
        {
            sha.AppendData(buffer, 0, n);
            done += n;
            // Progress is reported at most every 250 ms, and a zero-byte file reports 100 to avoid
            // dividing by zero.
            if (sw.ElapsedMilliseconds > 250) { progress(size == 0 ? 100 : done * 100.0 / size); sw.Restart(); }
        }
        // Returns uppercase hex; the download check compares case-insensitively with the expected
        // value.
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>A path that does not exist yet: name.txt, name (1).txt, …</summary>
    public static string UniquePath(string path)
    {
        // For report.pdf that exists, it tries report (1).pdf, report (2).pdf and so on until a
        // name is free.
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Swallows only IO and access errors; File.Delete does not throw for a file that does not
    /// exist.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void SaveJobs()
    {
        // Written under the lock, so two transfers finishing at once neither share the temporary
        // file nor leave the older list on disk.
        lock (_gate) JsonFile.Save(_jobsFile, _jobs);
    }

    /// <summary>
    /// Marks failures that a retry would not fix: Run drops the job, records the error on the
    /// view-model and raises Notify.
    /// </summary>
    private sealed class FatalTransferException(string message) : Exception(message);

    /// <summary>
    /// Raised from the background transfer task, so handlers are not on the UI thread.
    /// </summary>
    public event Action<MessageViewModel, MessageDto>? UploadCompleted;
    public event Action<MessageViewModel>? DownloadCompleted;
    /// <summary>Something finished or failed while its window may be closed. (title, message)</summary>
    public event Action<string, string>? Notify;

    /// <summary>
    /// Tracks bytes done against a total and a smoothed transfer speed for the progress text.
    /// </summary>
    private sealed class SpeedMeter
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew(), _report = Stopwatch.StartNew();
        private long _windowBytes;
        private double _speed;
        private TimeSpan _windowStart;
        public long Total { get; }
        public long Done { get; private set; }
        public double Percent => Total == 0 ? 100 : Done * 100.0 / Total;
        public double BytesPerSecond => _speed;
        /// <summary>
        /// No estimate is given until the speed exceeds 1 byte per second.
        /// </summary>
        public TimeSpan? Remaining => _speed <= 1 ? null : TimeSpan.FromSeconds((Total - Done) / _speed);

        public SpeedMeter(long total, long start) { Total = total; Done = start; }

        public void Add(long n)
        {
            Done += n;
            _windowBytes += n;
            // Speed is recomputed once at least a second has passed, blending 60% of the old rate
            // with 40% of the new one: from 1,000,000 B/s, a 2,000,000 B/s window gives 1,400,000.
            if ((_sw.Elapsed - _windowStart).TotalSeconds >= 1)
            {
                var instant = _windowBytes / (_sw.Elapsed - _windowStart).TotalSeconds;
                _speed = _speed == 0 ? instant : _speed * 0.6 + instant * 0.4;
                _windowBytes = 0;
                _windowStart = _sw.Elapsed;
            }
        }

        public bool ShouldReport()
        {
            if (_report.ElapsedMilliseconds < 250 && Done < Total) return false;
            _report.Restart();
            return true;
        }
    }
}
