/*
 * Lists seven Python client types, from mbed through ESP8266RTOS, plus Manual.
 */
namespace VisualGDB.ExternalProjectSubsystems.Embedded
{
    public enum PythonClientType
    {
        mbed,
        NRFConnect,
        PicoSDK,
        ESPIDF,
        ESPADF,
        ESP8266RTOS,
        Manual,
    }
}
