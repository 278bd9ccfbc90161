using System.Collections.Generic;

using OpenCL;
using Diva.Volume;

namespace Diva.Compute
{
    /// <summary>
    /// Completion callback of a compute job: receives the volume the job ran on.
    /// </summary>
    public delegate void AsyncComputeJobEventCallback(VolumeData volume_data);

    /// <summary>
    /// One queued OpenCL computation: the events that mark its end, the callback to run then, and
    /// the OpenCL objects it owns until Cleanup. ContextCompute.Update polls IsComplete, then
    /// calls Terminate and Cleanup on the main thread.
    /// </summary>
    public class ComputeJob
    {
        public VolumeData _volume_data;
        public AsyncComputeJobEventCallback _callback;

        // Events that must all be complete before the job is; released by Cleanup.
        protected List<cl_event> _events = new List<cl_event>();
        // Buffers and samplers the job owns; released by Cleanup.
        protected List<cl_mem> _buffers = new List<cl_mem>();
        protected List<cl_sampler> _samplers = new List<cl_sampler>();

        public ComputeJob(VolumeData volume_data, AsyncComputeJobEventCallback callback)
        {
            _volume_data = volume_data;
            _callback = callback;
        }

        /// <summary>
        /// Adds an event the job waits for; may be called more than once.
        /// </summary>
        public void SetTerminationEvent(cl_event termination_event)
        {
            _events.Add(termination_event);
        }

        /// <summary>
        /// True when every event has completed. A failed command also ends the job (its error
        /// is logged), so a job never waits forever.
        /// </summary>
        public bool IsComplete()
        {
            for (int i = 0; i < _events.Count; i++)
            {
                if (_events[i].IsNull)
                {
                    continue;
                }
                int status = Wrapper.GetEventStatus(_events[i]);
                if (status < 0)
                {
                    UnityEngine.Debug.LogError("ComputeJob::IsComplete: command failed with " + (ErrorCode)status);
                }
                else if (status != (int)cl_command_execution_status.CL_COMPLETE)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the completion callback.
        /// </summary>
        public virtual void Terminate()
        {
            _callback(_volume_data);
        }

        /// <summary>
        /// Releases the events, buffers and samplers the job holds; safe to call twice.
        /// </summary>
        public void Cleanup()
        {
            foreach (cl_event termination_event in _events)
            {
                if (!termination_event.IsNull)
                {
                    Wrapper.clReleaseEvent(termination_event);
                }
            }
            foreach (cl_mem buffer in _buffers)
            {
                if (!buffer.IsNull)
                {
                    Wrapper.clReleaseMemObject(buffer);
                }
            }
            foreach (cl_sampler sampler in _samplers)
            {
                if (!sampler.IsNull)
                {
                    Wrapper.clReleaseSampler(sampler);
                }
            }
            _events.Clear();
            _buffers.Clear();
            _samplers.Clear();
        }
    }
}
