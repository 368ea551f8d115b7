// Stand-in for RobotStudio's simulator, data recorder, logger and undo context, written for this project from
// what the physics service calls: not RobotStudio's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ABB.Robotics.RobotStudio
{
    /// <summary>Stopped; Started: smart-graphics play; Running: a simulation runs.</summary>
    public enum SimulationState { Stopped, Started, Running }

    public static class Simulator
    {
        private static SimulationState _state;

        public static event EventHandler StateChanged;

        public static SimulationState State
        {
            get => _state;
            set
            {
                if (_state == value)
                    return;
                _state = value;
                StateChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>Simulated time in milliseconds.</summary>
        public static double CurrentTime { get; set; }

        public static DataRecorder DataRecorder { get; } = new DataRecorder();
    }

    public class DataRecorder
    {
        public List<DataRecorderSourceBase> Sources { get; } = new List<DataRecorderSourceBase>();

        /// <summary>What the sources wrote: time in seconds, signal id, value.</summary>
        public List<(double Time, string SignalId, object Value)> Values { get; } = new List<(double, string, object)>();

        public void Subscribe(IEnumerable<DataRecorderSignal> signals)
        {
            foreach (var source in Sources)
                source.SubscribeSignals(signals.Where(s => s.SourceId == source.Id).ToList());
        }

        public void Unsubscribe(IEnumerable<DataRecorderSignal> signals)
        {
            foreach (var source in Sources)
                source.UnsubscribeSignals(signals.Where(s => s.SourceId == source.Id).ToList());
        }
    }

    public enum SignalDataType { Double }

    public enum SignalInterpolationType { Linear }

    public class DataRecorderSignalInfo
    {
        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string name)
        {
            DataType = dataType;
            InterpolationType = interpolationType;
            Name = name;
        }

        public SignalDataType DataType { get; }
        public SignalInterpolationType InterpolationType { get; }
        public string Name { get; }
    }

    public class DataRecorderSignal
    {
        internal DataRecorderSignal(string sourceId, string id, DataRecorderSignalInfo info, string displayPath)
        {
            SourceId = sourceId;
            Id = id;
            Info = info;
            DisplayPath = displayPath;
        }

        public string SourceId { get; }
        public string Id { get; }
        public DataRecorderSignalInfo Info { get; }
        public string DisplayPath { get; }

        public static string GetPathFromParameters(params string[] parameters) => string.Join("\\", parameters);

        public static string[] GetParametersFromPath(string path) => path.Split('\\');
    }

    public class DataRecorderSubscribeSignalResult
    {
        internal DataRecorderSubscribeSignalResult(IReadOnlyList<DataRecorderSignal> subscribed)
        {
            Subscribed = subscribed;
        }

        public IReadOnlyList<DataRecorderSignal> Subscribed { get; }
    }

    public abstract class DataRecorderSourceBase
    {
        protected DataRecorderSourceBase(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public abstract ReadOnlyCollection<DataRecorderSignal> GetSignals();

        protected DataRecorderSignal CreateSignal(string sourceId, string signalId, DataRecorderSignalInfo info, string displayPath)
        {
            return new DataRecorderSignal(sourceId, signalId, info, displayPath);
        }

        protected void WriteData(double time, string signalId, object value)
        {
            Simulator.DataRecorder.Values.Add((time, signalId, value));
        }

        protected internal virtual DataRecorderSubscribeSignalResult SubscribeSignals(IEnumerable<DataRecorderSignal> signals)
        {
            return new DataRecorderSubscribeSignalResult(signals.ToList());
        }

        protected internal virtual void UnsubscribeSignals(IEnumerable<DataRecorderSignal> signals)
        {
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Prints to the console; RobotStudio's Logger shows messages in its Output window.
        /// </summary>
        public static void AddMessage(string message) => Console.WriteLine(message);
    }
}

namespace ABB.Robotics.RobotStudio.Diagnostics
{
    public static class ApplicationLogger
    {
        public static void LogException(Exception ex) => Console.WriteLine("Exception: " + ex.Message);
    }
}

namespace ABB.Robotics.RobotStudio.Project
{
    /// <summary>The undo history belongs to RobotStudio's user interface; the stand-in keeps none.</summary>
    public static class UndoContext
    {
        public static void AppendToUndoStep(string name)
        {
        }

        public static void EndUndoStep()
        {
        }
    }
}
