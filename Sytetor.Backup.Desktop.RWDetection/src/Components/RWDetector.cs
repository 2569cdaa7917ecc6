/*
 * Watches a feed of file create and delete events and flags activity that looks like files being
 * replaced by copies under a new extension. An extension in DetectedSet alerts on its own.
 * Otherwise each creation is paired with a deletion of the same name minus its last extension, in
 * either order, and each pair counts toward the new extension. When an extension outside SafeSet
 * passes three pairs within one window, Status is replaced and an RWDetectedEvent is published on
 * the detection topic. SetSafeExtensions must run before StartAsync delivers events, and
 * SuppressAlert clears the current status.
 */
using Autofac;
using Sytetor.Backup.Desktop.Interoperability.Base.Context;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction;
using TopicKeyStore = Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Context;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Model;
using Sytetor.Backup.Desktop.Interoperability.EventDispatcher;

namespace Sytetor.Backup.Desktop.RWDetection.Components;

/// <summary>
/// Both extension sets are replaced wholesale by the setters, and Status reflects the latest alert
/// until it is suppressed.
/// </summary>
public interface IRWDetector{
    RWStatus Status { get; }

    HashSet<string> SafeSet { get; }
    HashSet<string> DetectedSet { get; }
    void SetDetectedExtensions(IEnumerable<string> extensions);
    void SetSafeExtensions(IEnumerable<string> extensions);
    void SuppressAlert();
    Task StartAsync();
    Task StopAsync();
}

public class RWDetector: ComponentBase<IRWDetectionServiceContext>, IRWDetector{
    private readonly IConsumer<RWFeedEvent> _consumer;

    /// <summary>
    /// Keyed by the full path of each deleted file, so deleting "a.doc" stores ".doc" under
    /// "a.doc"; repeated deletions append duplicates.
    /// </summary>
    private readonly Dictionary<string, List<string>> _deletedFiles = new();
    /// <summary>
    /// Keyed by the created path with its last extension removed, so creating "a.doc.locked" stores
    /// ".locked" under "a.doc", which lines up with the deleted keys.
    /// </summary>
    private readonly Dictionary<string, List<string>> _createdFiles = new();

    private readonly Dictionary<string, int> _createdExtensions = new();
    private readonly Dictionary<string, int> _deletedExtensions = new();
    /// <summary>
    /// Per extension, the number of created/deleted pairs seen in the current window.
    /// </summary>
    private readonly Dictionary<string, int> _suspiciousExtensions = new();
    private readonly string _feedTopic = TopicKeyStore.RWDetectionTopic.RWFeed.ToString();
    private readonly string _detectionTopic = TopicKeyStore.RWDetectionTopic.RWDetected.ToString();
    private int _totalDeletedCount = 0;
    private int _totalCreatedCount = 0;

    private int _createdCount = 0;
    private int _deletedCount = 0;

    public HashSet<string> DetectedSet { get; private set; } = new();

    /// <summary>
    /// Starts unassigned, and the handler calls SafeSet.Contains on every counted event.
    /// </summary>
    public HashSet<string> SafeSet { get; private set; }

    public RWStatus Status{ get; private set; }

    public RWDetector(ILifetimeScope lifetimeScope, IConsumer<RWFeedEvent> consumer) : base(lifetimeScope){
        _consumer = consumer;
        Status = new RWStatus{
            Detected = false,
            DetectionTime = null,
            Extension = null
        };
    }

    /// <summary>
    /// Replaces the safe list and clears a live alert whose extension is now listed as safe.
    /// </summary>
    public void SetSafeExtensions(IEnumerable<string> extensions){
        SafeSet = new HashSet<string>(extensions);
        if (Status.Detected && SafeSet.Contains(Status.Extension)){
            SuppressAlert();
        }
    }

    public void SetDetectedExtensions(IEnumerable<string> extensions){
        DetectedSet = new HashSet<string>(extensions);
    }


    /// <summary>
    /// Subscribes one handler to the feed topic, and that handler does all the tracking and
    /// alerting for each event.
    /// </summary>
    public async Task StartAsync(){
        await _consumer.StartAsync(_feedTopic, 1, async fe => {
            // Path.GetExtension keeps the leading dot, so set entries match only in the form
            // ".ext" and in lower case.
            string extension = Path.GetExtension(fe.Path).ToLower();

            // A known extension alerts at once and skips all counting for this event.
            if (DetectedSet.Contains(extension)){
                Status = new RWStatus{ Detected = true, Extension = extension, DetectionTime = DateTime.Now };
                await Context.Publisher.PublishAsync(new RWDetectedEvent{
                    Extension = extension,
                    Date = DateTime.Now,
                    Source = this
                }, _detectionTopic);

                return;
            }

            string path = fe.Path;
            // Strips the last extension; a name with none, such as "README", keeps its full path.
            if (extension.Length > 0){
                path = path.Remove(path.Length - extension.Length);
            }

            if (fe.IsDeleted == false){
                _totalCreatedCount++;
                _createdCount++;
                if (_createdFiles.ContainsKey(path)){
                    _createdFiles[path].Add(extension);
                } else{
                    _createdFiles[path] = new List<string> {
                        extension
                    };
                }

                if (_createdExtensions.ContainsKey(extension)){
                    _createdExtensions[extension] += 1;
                } else{
                    _createdExtensions[extension] = 1;
                }

                // A new file whose stripped path was deleted under a different extension is one
                // pair, e.g. delete "a.doc", then create "a.doc.locked".
                if (!SafeSet.Contains(extension) && _deletedFiles.ContainsKey(path) &&
                    !_deletedFiles[path].Contains(extension)){
                    if (_suspiciousExtensions.ContainsKey(extension)){
                        _suspiciousExtensions[extension] += 1;

                        // Counts go 1, 2, 3, 4, so the fourth pair fires, and every further pair
                        // in the same window publishes again.
                        if (_suspiciousExtensions[extension] > 3){
                            Status = new RWStatus{ Detected = true, Extension = extension, DetectionTime = DateTime.Now };
                            await Context.Publisher.PublishAsync(new RWDetectedEvent{
                                Extension = extension,
                                Date = DateTime.Now,
                                Source = this,
                                Topic = _detectionTopic
                            }, _detectionTopic);
                        }
                    } else{
                        _suspiciousExtensions[extension] = 1;
                    }
                }
            } else{
                _totalDeletedCount++;
                _deletedCount++;
                // Deletions are keyed by full path so they pair with creations keyed by their
                // stripped path.
                path = fe.Path;
                if (_deletedFiles.ContainsKey(path)){
                    _deletedFiles[path].Add(extension);
                } else{
                    _deletedFiles[path] = new List<string> {
                        extension
                    };
                }

                if (_deletedExtensions.ContainsKey(extension)){
                    _deletedExtensions[extension] += 1;
                } else{
                    _deletedExtensions[extension] = 1;
                }

                // Reverse order, where the new file appeared first (create "a.doc.locked", then
                // delete "a.doc"): every unsafe extension created at this path gets one pair.
                if (_createdFiles.ContainsKey(path) && !_createdFiles[path].Contains(extension)){
                    foreach (var createdExtension in _createdFiles[path]){
                        if (!SafeSet.Contains(createdExtension)){
                            if (_suspiciousExtensions.ContainsKey(createdExtension)){
                                _suspiciousExtensions[createdExtension] += 1;

                                if (_suspiciousExtensions[createdExtension] > 3){
                                    Status = new RWStatus{ Detected = true, Extension = createdExtension, DetectionTime = DateTime.Now };
                                    await Context.Publisher.PublishAsync(new RWDetectedEvent{
                                        Extension = createdExtension,
                                        Date = DateTime.Now,
                                        Source = this,
                                        Topic = _detectionTopic
                                    }, _detectionTopic);
                                }
                            } else{
                                _suspiciousExtensions[createdExtension] = 1;
                            }
                        }
                    }
                }
            }

            // The window ends only once both counters reach 50. Suspicious counts then restart at
            // zero, so four pairs must fall inside one window.
            if (_createdCount >= 50 && _deletedCount >= 50){
                _createdCount = 0;
                _deletedCount = 0;
                _suspiciousExtensions.Clear();
            }

            // Past 10000 events in total, all path and extension history is cleared so the
            // dictionaries stop growing; suspicious counts are not cleared here.
            if (_totalCreatedCount + _totalDeletedCount > 10000){
                _totalCreatedCount = 0;
                _totalDeletedCount = 0;
                _createdCount = 0;
                _deletedCount = 0;
                _deletedFiles.Clear();
                _createdFiles.Clear();
                _createdExtensions.Clear();
                _deletedExtensions.Clear();
            }
        });
    }

    public async Task StopAsync(){
        await _consumer.StopAsync();
    }

    /// <summary>
    /// Clears the current Status object in place, and the next detection replaces it with a new
    /// instance.
    /// </summary>
    public void SuppressAlert(){
        Status.Detected = false;
        Status.DetectionTime = null;
        Status.Extension = null;
    }
}
