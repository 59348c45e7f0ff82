// Stand-in for System.ServiceProcess.ServiceController, whose Status, Stop and Start throw
// NotImplementedException under mono, and there is no Windows service to control here. ZenreNex
// references this assembly instead of the framework's on non-Windows. It has just what Util calls,
// and keeps each service's status for the life of the process, starting Running.
using System;
using System.Collections.Generic;

namespace System.ServiceProcess
{
   public enum ServiceControllerStatus
   {
      Stopped = 1,
      StartPending = 2,
      StopPending = 3,
      Running = 4,
      ContinuePending = 5,
      PausePending = 6,
      Paused = 7
   }

   public class ServiceController : System.ComponentModel.Component
   {
      static readonly Dictionary<string, ServiceControllerStatus> Statuses = new Dictionary<string, ServiceControllerStatus>();
      readonly string mName;

      public ServiceController(string name)
      {
         mName = name;
      }

      public ServiceControllerStatus Status
      {
         get
         {
            lock (Statuses)
            {
               ServiceControllerStatus status;
               return Statuses.TryGetValue(mName, out status) ? status : ServiceControllerStatus.Running;
            }
         }
      }

      public void Stop()
      {
         SetStatus(ServiceControllerStatus.Stopped);
      }

      public void Start()
      {
         SetStatus(ServiceControllerStatus.Running);
      }

      // Only Stop and Start change a status here, and they do at once: a status that isn't there
      // now never comes, so the wait ends as a timed-out one does.
      public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
      {
         if (Status != desiredStatus)
            throw new TimeoutException("Service " + mName + " did not reach " + desiredStatus + " within " + timeout);
      }

      void SetStatus(ServiceControllerStatus status)
      {
         lock (Statuses)
            Statuses[mName] = status;
      }
   }
}
