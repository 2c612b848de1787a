// Stand-in for Velox, the microscope's imaging program, as the plug-in reaches it through Maps.Plugin.Velox.Manager:
// Velox's current setup, its datasets, the connection and its health check, acquisition into small TIFF files. Not Velox itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugin.Velox.Manager.Exceptions;
using Maps.Plugin.Velox.Manager.External;
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugin.Velox.Manager.Models;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.Velox.Manager
{
    public class VeloxDetector
    {
        public string Name { get; set; }
        public Color Color { get; set; }

        /// <summary>Symbol of the element the detector maps, null for an imaging detector.</summary>
        public string Element { get; set; }

        /// <summary>Name of the channel group, null for none.</summary>
        public string ChannelGroup { get; set; }
    }

    /// <summary>The acquisition setup the user left in Velox.</summary>
    public class VeloxSetup
    {
        public List<VeloxDetector> Detectors { get; } = new List<VeloxDetector>();

        /// <summary>Image size; null when Velox's size is not one Maps can take over.</summary>
        public int? ResolutionWidth { get; set; }
        public int? ResolutionHeight { get; set; }

        /// <summary>Time of one frame; null when AutoStop is off.</summary>
        public TimeSpan? FrameTime { get; set; }
    }

    public class VeloxManager : IVeloxManager
    {
        private readonly Dictionary<Guid, VeloxDataset> datasets = new Dictionary<Guid, VeloxDataset>();

        /// <param name="jobDirector">Maps' job director; the stand-in acquires without it.</param>
        public VeloxManager(IAcquisitionJobDirector jobDirector) { }

        public event EventHandler<TerminatedEventArgs> TerminationNotificationRequested;

        public VeloxSetup Setup { get; } = new VeloxSetup();

        public bool IsVeloxRunning { get; private set; } = true;

        public bool HasDatasetParameters => false;
        public bool IsQueuingSupported => false;
        public bool IsDatasetCloningSupported => false;

        /// <summary>Null while not connected.</summary>
        public HealthCheck HealthCheck { get; private set; }

        internal bool IsConnected => HealthCheck?.Status == HealthStatus.Running;

        /// <exception cref="InvalidOperationException">Velox is not running.</exception>
        public void Connect()
        {
            if (!IsVeloxRunning)
            {
                throw new InvalidOperationException("Velox is not running.");
            }
            HealthCheck = new HealthCheck();
            HealthCheck.Report(HealthStatus.Running, "Velox is running.");
            OnConnectionChanged();
        }

        public void Disconnect()
        {
            HealthCheck = null;
            OnConnectionChanged();
        }

        /// <summary>Velox itself ends: its datasets are gone, the health check fails and Maps is asked to tell the user.</summary>
        public void CloseVelox()
        {
            IsVeloxRunning = false;
            datasets.Clear();
            HealthCheck?.Report(HealthStatus.Error, "Velox was closed.");
            TerminationNotificationRequested?.Invoke(this, new TerminatedEventArgs("Velox was closed. Start Velox and enable it again in the settings."));
        }

        public IVeloxDataset CreateDataset()
        {
            var dataset = new VeloxDataset(this);
            datasets[dataset.Id] = dataset;
            return dataset;
        }

        public IVeloxDataset GetDataset(Guid datasetId) => datasets.TryGetValue(datasetId, out var dataset) ? dataset : null;

        /// <summary>Copies Velox's current setup into the dataset; null while not connected.</summary>
        public VeloxSetupResult SetupDataset(IVeloxDataset dataset)
        {
            if (!IsConnected)
            {
                return null;
            }
            ((VeloxDataset)dataset).Configure(Setup.Detectors, Setup.FrameTime);
            return new VeloxSetupResult
            {
                ResolutionWidth = Setup.ResolutionWidth,
                ResolutionHeight = Setup.ResolutionHeight,
                // without AutoStop Velox cannot tell the frame time and reports -1 s
                TimeEstimation = Setup.FrameTime ?? TimeSpan.FromSeconds(-1),
            };
        }

        public List<Guid> AcquireDataset(IVeloxDataset dataset, VeloxAcquisitionParameters parameters) => ((VeloxDataset)dataset).Acquire(parameters);

        public void StopDatasetAcquisition(IVeloxDataset dataset) => ((VeloxDataset)dataset).StopRequested = true;

        private void OnConnectionChanged() => datasets.Values.ToList().ForEach(dataset => dataset.OnConnectionChanged());
    }

    public class VeloxDataset : IVeloxDataset
    {
        private readonly VeloxManager manager;
        private List<VeloxDetector> detectors = new List<VeloxDetector>();

        internal VeloxDataset(VeloxManager manager)
        {
            this.manager = manager;
        }

        public event EventHandler CanAcquireChanged;
        public event EventHandler CanAcquireHintChanged;
        public event EventHandler SetupHintChanged;

        public Guid Id { get; } = Guid.NewGuid();
        public VeloxSetupState State => detectors.Count == 0 ? VeloxSetupState.None : VeloxSetupState.Ready;
        public bool CanSetup => manager.IsConnected;
        public string SetupHint => CanSetup ? string.Empty : "Connect Velox to take its setup over.";
        public bool CanAcquire => State != VeloxSetupState.None;
        public string CanAcquireHint => CanAcquire ? string.Empty : "Select a detector in Velox and take its setup over.";
        public AcquisitionReporter AcquisitionReporter { get; } = new AcquisitionReporter();
        public VeloxResults Results { get; } = new VeloxResults();

        /// <summary>A stop makes the pending acquisition end without images.</summary>
        internal bool StopRequested { get; set; }

        public void Reset()
        {
            Configure(new List<VeloxDetector>(), null);
            Results.Clear();
            AcquisitionReporter.Report(VeloxAcquisitionState.Empty, string.Empty);
        }

        internal void Configure(IEnumerable<VeloxDetector> selectedDetectors, TimeSpan? frameTime)
        {
            detectors = selectedDetectors.ToList();
            AcquisitionReporter.EstimatedTime = frameTime ?? TimeSpan.Zero;
            CanAcquireChanged?.Invoke(this, EventArgs.Empty);
            CanAcquireHintChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void OnConnectionChanged() => SetupHintChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Writes one image per detector and a tile file, then processes them.</summary>
        internal List<Guid> Acquire(VeloxAcquisitionParameters parameters)
        {
            if (!manager.IsConnected)
            {
                throw new VeloxAcquisitionException("Velox is not connected.", "Start Velox and enable it in the settings.");
            }
            if (State == VeloxSetupState.None)
            {
                throw new VeloxAcquisitionException("No detector is set up for this dataset.", "Select a detector in Velox and press \"From Velox\".");
            }
            if (StopRequested)
            {
                StopRequested = false;
                return null;
            }

            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Velox", Id.ToString())).FullName;
            var tile = $"{parameters.X}_{parameters.Y}_{parameters.Z}";
            var tileFile = new VeloxResultFile { Name = "Tile " + tile, File = Path.Combine(folder, $"Tile_{tile}.txt") };
            File.WriteAllLines(tileFile.File, detectors.Select(detector => detector.Name));

            var state = AcquisitionReporter.AcquisitionState == VeloxAcquisitionState.Empty ? VeloxAcquisitionState.Unprocessed : VeloxAcquisitionState.UnprocessedChanges;
            AcquisitionReporter.Report(state, $"Processing tile ({parameters.X}, {parameters.Y})");
            var images = detectors.Select(detector => Results.Add(detector, parameters, Path.Combine(folder, $"{detector.Name}_{tile}.tif"), tileFile)).ToList();
            AcquisitionReporter.Report(VeloxAcquisitionState.Processed, $"{Results.ExtraFiles.Count} tiles processed");
            return images;
        }
    }

    internal class VeloxResultFile : IResultFile
    {
        public string Name { get; set; }
        public string File { get; set; }
    }
}

namespace Maps.Plugin.Velox.Manager.Interfaces
{
    public enum HealthStatus { Unknown, Running, Error }

    public enum VeloxSetupState { None, Ready }

    public enum VeloxAcquisitionState { Empty, Processed, UnprocessedChanges, Unresolved, Unprocessed, ProcessingFailed }

    public class HealthCheck
    {
        public event EventHandler<(HealthStatus oldStatus, HealthStatus newStatus)> StatusChanged;
        public event EventHandler HintChanged;

        public HealthStatus Status { get; private set; }
        public string Hint { get; private set; }

        public void Report(HealthStatus status, string hint)
        {
            var oldStatus = Status;
            Status = status;
            Hint = hint;
            StatusChanged?.Invoke(this, (oldStatus, status));
            HintChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class AcquisitionReporter
    {
        private VeloxAcquisitionState acquisitionState;

        public event EventHandler StateChanged;
        public event EventHandler DescriptionChanged;

        public VeloxAcquisitionState AcquisitionState
        {
            get => acquisitionState;
            set
            {
                acquisitionState = value;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string Description { get; private set; } = string.Empty;

        public TimeSpan EstimatedTime { get; set; }

        public void Report(VeloxAcquisitionState state, string description)
        {
            Description = description;
            DescriptionChanged?.Invoke(this, EventArgs.Empty);
            AcquisitionState = state;
        }
    }

    public class ChannelGroup
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; set; }
    }

    public class ChannelMetadata
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        public bool IsAdditive { get; set; }
        public IDictionary<string, object> Metadata { get; set; }
        public Guid? ChannelGroupGuid { get; set; }
    }

    public interface IImageResult
    {
        string ImagePath { get; }
        Guid ChannelId { get; }
        VeloxAcquisitionParameters AcquisitionParameters { get; }
        IDictionary<string, object> Metadata { get; }
        List<IResultFile> ExtraFiles { get; }
    }

    public class ImageResult : IImageResult
    {
        public string ImagePath { get; set; }
        public Guid ChannelId { get; set; }
        public VeloxAcquisitionParameters AcquisitionParameters { get; set; }
        public IDictionary<string, object> Metadata { get; set; }
        public List<IResultFile> ExtraFiles { get; set; }
    }

    /// <summary>A dataset's channels, channel groups, images and extra files.</summary>
    public class VeloxResults
    {
        private readonly Dictionary<Guid, IImageResult> images = new Dictionary<Guid, IImageResult>();

        public event EventHandler ChannelListChanged;
        public event EventHandler<IImageResult> ImageResultAvailable;

        public List<Guid> ChannelList { get; } = new List<Guid>();
        public Dictionary<Guid, ChannelMetadata> ChannelMetadataByChannelId { get; } = new Dictionary<Guid, ChannelMetadata>();
        public List<ChannelGroup> ChannelGroupList { get; } = new List<ChannelGroup>();
        public List<IResultFile> ExtraFiles { get; } = new List<IResultFile>();

        public IImageResult GetImageResult(Guid imageId) => images[imageId];

        /// <summary>Writes the detector's image with its Velox metadata tag and returns the image's id.</summary>
        internal Guid Add(VeloxDetector detector, VeloxAcquisitionParameters parameters, string imagePath, IResultFile tileFile)
        {
            var channelId = ChannelList.FirstOrDefault(id => ChannelMetadataByChannelId[id].Name == detector.Name);
            if (channelId == Guid.Empty)
            {
                channelId = Guid.NewGuid();
                ChannelMetadataByChannelId[channelId] = new ChannelMetadata
                {
                    Name = detector.Name,
                    Color = detector.Color,
                    IsAdditive = detector.Element != null,
                    Metadata = new Dictionary<string, object> { ["Element"] = detector.Element },
                    ChannelGroupGuid = GetChannelGroup(detector.ChannelGroup),
                };
                ChannelList.Add(channelId);
                ChannelListChanged?.Invoke(this, EventArgs.Empty);
            }

            var metadata = new Dictionary<string, object> { ["Detector"] = detector.Name, ["Element"] = detector.Element };
            TiffUtilities.WriteImage(imagePath, string.Join(";", metadata.Select(entry => entry.Key + "=" + entry.Value)));
            if (!ExtraFiles.Contains(tileFile))
            {
                ExtraFiles.Add(tileFile);
            }

            var imageId = Guid.NewGuid();
            var image = images[imageId] = new ImageResult
            {
                ImagePath = imagePath,
                ChannelId = channelId,
                AcquisitionParameters = parameters,
                Metadata = metadata,
                ExtraFiles = new List<IResultFile> { tileFile },
            };
            ImageResultAvailable?.Invoke(this, image);
            return imageId;
        }

        internal void Clear()
        {
            images.Clear();
            ChannelList.Clear();
            ChannelMetadataByChannelId.Clear();
            ChannelGroupList.Clear();
            ExtraFiles.Clear();
            ChannelListChanged?.Invoke(this, EventArgs.Empty);
        }

        private Guid? GetChannelGroup(string name)
        {
            if (name == null)
            {
                return null;
            }
            var group = ChannelGroupList.FirstOrDefault(g => g.DisplayName == name);
            if (group == null)
            {
                ChannelGroupList.Add(group = new ChannelGroup { DisplayName = name, Guid = Guid.NewGuid() });
            }
            return group.Guid;
        }
    }

    public class VeloxSetupResult
    {
        public int? ResolutionWidth { get; set; }
        public int? ResolutionHeight { get; set; }
        public TimeSpan? TimeEstimation { get; set; }
    }

    public interface IVeloxDataset
    {
        Guid Id { get; }
        VeloxSetupState State { get; }
        bool CanSetup { get; }
        string SetupHint { get; }
        bool CanAcquire { get; }
        string CanAcquireHint { get; }
        AcquisitionReporter AcquisitionReporter { get; }
        VeloxResults Results { get; }
        event EventHandler CanAcquireChanged;
        event EventHandler CanAcquireHintChanged;
        event EventHandler SetupHintChanged;
        void Reset();
    }

    public interface IVeloxManager
    {
        bool HasDatasetParameters { get; }
        bool IsQueuingSupported { get; }
        bool IsDatasetCloningSupported { get; }
        HealthCheck HealthCheck { get; }
        void Connect();
        void Disconnect();
        IVeloxDataset CreateDataset();
        IVeloxDataset GetDataset(Guid datasetId);
        VeloxSetupResult SetupDataset(IVeloxDataset dataset);
        List<Guid> AcquireDataset(IVeloxDataset dataset, VeloxAcquisitionParameters parameters);
        void StopDatasetAcquisition(IVeloxDataset dataset);
    }
}

namespace Maps.Plugin.Velox.Manager.Models
{
    public class VeloxAcquisitionParameters
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }
}

namespace Maps.Plugin.Velox.Manager.Exceptions
{
    public class VeloxAcquisitionException : Exception
    {
        public VeloxAcquisitionException(string message, string recommendation) : base(message)
        {
            Recommendation = recommendation;
        }

        /// <summary>What the user can do about it.</summary>
        public string Recommendation { get; }
    }
}

namespace Maps.Plugin.Velox.Manager.External
{
    public class TerminatedEventArgs : EventArgs
    {
        public TerminatedEventArgs(string reason) { Reason = reason; }

        public string Reason { get; }
    }
}

namespace Maps.Plugin.Velox.Manager.Controls
{
    /// <summary>Velox's choice of quantification; the stand-in offers none.</summary>
    public class QuantificationSelectionViewModel : ViewModelBase { }
}
