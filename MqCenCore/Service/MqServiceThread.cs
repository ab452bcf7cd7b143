namespace MqCenCore
{
    /// <summary>
    /// IMqServiceThread: a worker of the product's service (the SLA evaluator, the mail integration), started with
    /// the service that hosts it and stopped with it. Running is true while it should keep working.
    /// </summary>
    public interface IMqServiceThread
    {
        bool Running { get; }

        void OnStart(IMqServiceControl service);

        void OnStop();
    }

    /// <summary>
    /// IMqServiceControl: the service that hosts the service threads, which a thread asks to stop after a fatal error.
    /// </summary>
    public interface IMqServiceControl
    {
        void StopService();
    }
}
