/*
 * Wraps a connection with its own SemDevice, started at once, so that the sensor ID it reports can
 * be kept in sensor_id_event. consume hands the connection to the caller and clears both fields. A
 * Dispose after that stops nothing and closes nothing. Each instance takes the next value of a
 * static counter as its id, starting at 0.
 */
using System;
using SemParserLibrary;

class UnidentifiedConnection : IDisposable {
    public static int s_next_id = 0;

    public ISemConnection connection = null;
    public int id = -1;
    public SemDevice decoder;
    public SensorIdEventArgs sensor_id_event = null;

    public UnidentifiedConnection(ISemConnection connection) {
        this.connection = connection;

        this.decoder = new SemDevice();
        this.id = s_next_id;
        s_next_id++;
        // The handler is attached before Start so an early ID message is not missed.
        this.decoder.SensorIdDataReceived += new EventHandler<SensorIdEventArgs>(OnSensorIdDataReceived);

        this.decoder.Start(connection);
    }

    public void OnSensorIdDataReceived(Object sender, SensorIdEventArgs e) {
        // A later ID event overwrites the earlier one.
        this.sensor_id_event = e;
        System.Diagnostics.Debug.Write(String.Format("SensorID Event for ID {0}!\n", this.id));
    }

    //Returns the consumed connection and releases it from this object
    public ISemConnection consume() {
        this.decoder.Stop(false);
        // Clearing both fields moves ownership of the connection to the caller.
        this.decoder = null;
        ISemConnection ret = this.connection;
        this.connection = null;
        return ret;
    }

    /// <summary>
    /// Each field is checked because consume may already have cleared it.
    /// </summary>
    void _Dispose() {
        SemDevice decoder = this.decoder;
        if (decoder != null)
            decoder.Stop();

        ISemConnection connection = this.connection;
        if (connection != null)
            connection.Close();
    }

    protected virtual void Dispose(bool disposing) {
        if (disposing)
            _Dispose();
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
