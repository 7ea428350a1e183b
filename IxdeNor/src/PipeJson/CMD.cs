/*
 * Defines the command codes. NONE is -1, so TCP_START_SERVER is 0 and later members count up from
 * there, with TEST_100 fixed at 100.
 */
using System.IO.Pipes;
using System.Runtime.Serialization.Json;

namespace PipeJson
{
    public enum CMD
    {
        NONE = -1,

        TCP_START_SERVER,
        TCP_START_CLIENT,
        TCP_DISCONNECT,

        SLEEP,
        WORKING,
        ASK_STATES,

        SHOW_PIN_INPUT,
        CHECK_PIN,

        OK,
        NG,

        UPDATE_SETTING,
        DELETE_ALL_PIN,

        TERMINATE_ON_WINLOGON_PROCESS,

        //TEST
        TEST_100 = 100
    }
}
