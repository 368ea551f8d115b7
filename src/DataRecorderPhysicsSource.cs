/*
 * Exposes physics values to the data recorder as signals and counts how many recorded signals
 * refer to each station object. GetSignals builds the signal list from the active station.
 * SubscribeSignals and UnsubscribeSignals parse each signal id and raise or lower a count in
 * _subscribedObjects, keyed by the station or by the object named in the id. IsSubscribed reads
 * that count during a running simulation, and WriteValue stamps samples with simulation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Physics
{
    public class DataRecorderPhysicsSource : DataRecorderSourceBase
    {
        public DataRecorderPhysicsSource()
            : base("PhysicsSource")
        {
        }

        public override System.Collections.ObjectModel.ReadOnlyCollection<ABB.Robotics.RobotStudio.DataRecorderSignal> GetSignals()
        {
            List<DataRecorderSignal> res = new List<DataRecorderSignal>();
            // With no active station the returned collection is empty.
            if(Station.ActiveStation != null)
            {
                DataRecorderSignalInfo info = new DataRecorderSignalInfo(SignalDataType.Double, SignalInterpolationType.Linear, "TotalEnergy");
                DataRecorderSignal.GetPathFromParameters("Physics", "Global", "Total Energy");

                // The part after the source id is "Global", which SubscribeSignals uses to count
                // this signal against the station itself.
                res.Add(CreateSignal(Id, $"{Id}\\Global\\TotalEnergy", info, "Physics\\Global\\Total Energy"));

                // Components with an empty name are left out, and cables are skipped here so that
                // they get only the tension signals from the loop below.
                foreach (var gc in ApiServices.Physics.GetGraphicComponents(PhysicsMotionControl.SupportChanges)
                    .Where(gc => gc.Name != ""))
                {
                    if (gc is Cable)
                        continue;
                    res.Add(CreateSignal(Id, $"{Id}\\DynamicObjects\\{gc.UniqueId}\\Velocity", info, $"Physics\\Dynamic Objects\\{gc.Name}\\Velocity"));
                    res.Add(CreateSignal(Id, $"{Id}\\DynamicObjects\\{gc.UniqueId}\\AngularVelocity", info, $"Physics\\Dynamic Objects\\{gc.Name}\\Angular Velocity"));
                    res.Add(CreateSignal(Id, $"{Id}\\DynamicObjects\\{gc.UniqueId}\\Acceleration", info, $"Physics\\Dynamic Objects\\{gc.Name}\\Acceleration"));
                    res.Add(CreateSignal(Id, $"{Id}\\DynamicObjects\\{gc.UniqueId}\\AngularAcceleration", info, $"Physics\\Dynamic Objects\\{gc.Name}\\Angular Acceleration"));
                    
                }

                foreach(var c in Station.ActiveStation.FindGraphicComponentsByType(typeof(Cable)))
                {
                    res.Add(CreateSignal(Id, $"{Id}\\Cables\\{c.UniqueId}\\MaxTension", info, $"Physics\\Cables\\{c.Name}\\Max Tension"));
                    res.Add(CreateSignal(Id, $"{Id}\\Cables\\{c.UniqueId}\\MaxBendTension", info, $"Physics\\Cables\\{c.Name}\\Max Bend/Twist Tension"));
                }
                foreach(var c in Station.ActiveStation.PhysicsConstraints)
                {
                    res.Add(CreateSignal(Id, $"{Id}\\Constraints\\{c.UniqueId}\\FiskFiskFisk", info, $"Physics\\Constraints\\{c.Name}\\FiskFiskFisk"));
                }
            }
            return new System.Collections.ObjectModel.ReadOnlyCollection<DataRecorderSignal>(res);
        }

        public void WriteValue(string signal, object value)
        {
            // CurrentTime is scaled by 0.001 before it is written, e.g. 2500 becomes 2.5.
            WriteData(Simulator.CurrentTime * 0.001, signal, value);
        }

        protected override DataRecorderSubscribeSignalResult SubscribeSignals(IEnumerable<DataRecorderSignal> signals)
        {
            // find number of subscribing signals per object
            foreach(var sig in signals)
            {
                var parts = DataRecorderSignal.GetParametersFromPath(sig.Id);
                // Given the id layout built in GetSignals, parts[1] is the category and parts[2]
                // is the unique id.
                if(parts[1] == "Global")
                {
                    if (Station.ActiveStation != null)
                        IncrementSub(Station.ActiveStation, 1);
                }
                else
                {
                    // An id whose object is not found is not counted, but it is still passed to
                    // the base class.
                    var obj = Station.ActiveStation?.GetObjectFromUniqueId(parts[2]);
                    if (obj != null)
                    {
                        IncrementSub(obj, 1);
                    }
                }
            }
            return base.SubscribeSignals(signals);
        }

        protected override void UnsubscribeSignals(IEnumerable<DataRecorderSignal> signals)
        {
            foreach(var sig in signals)
            {
                var parts = DataRecorderSignal.GetParametersFromPath(sig.Id);
                if(parts[1] == "Global")
                {
                    if(Station.ActiveStation != null)
                        IncrementSub(Station.ActiveStation, -1);
                }
                else
                {
                    var obj = Station.ActiveStation?.GetObjectFromUniqueId(parts[2]);
                    if (obj != null)
                    {
                        IncrementSub(obj, -1);
                    }
                }
            }
            base.UnsubscribeSignals(signals);
        }

        Dictionary<ProjectObject, int> _subscribedObjects = new Dictionary<ProjectObject, int>();

        /// <summary>
        /// Adds n (+1 or -1) to obj's count, treating a missing entry as 0. A result of zero or
        /// below removes the entry, so only positive counts are stored, e.g. unsubscribing an
        /// unknown object gives -1 and stores nothing.
        /// </summary>
        void IncrementSub(ProjectObject obj, int n)
        {
            int i;
            _subscribedObjects.TryGetValue(obj, out i);
            i += n;
            if(i <= 0)
            {
                if (_subscribedObjects.ContainsKey(obj))
                {
                    _subscribedObjects.Remove(obj);
                }
            }
            else
            {
                if (_subscribedObjects.ContainsKey(obj))
                    _subscribedObjects[obj] = i;
                else
                {
                    _subscribedObjects[obj] = i;
                }
            }
        }

        internal bool IsSubscribed(ProjectObject obj)
        {
            // Outside a running simulation every object reports unsubscribed, whatever its count.
            if (Simulator.State != SimulationState.Running)
                return false;
            int i;
            _subscribedObjects.TryGetValue(obj, out i);
            return i > 0;
        }
    }

}
