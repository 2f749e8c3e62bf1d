/*
 * Contract that Reader fulfils: per-command timeouts, field power and reset control, EEPROM byte
 * access, a version query, debug printing, and the generic Protocol call that all device command
 * wrappers send through.
 */
namespace Dalsavan.RFID.HF
{
    public partial interface IReader
    {
        int CommandLongTimeout
        {
            get;
            set;
        }

        int CommandMediumTimeout
        {
            get;
            set;
        }

        int CommandShortTimeout
        {
            get;
            set;
        }

        byte[] FieldPowerOff();

        byte[] FieldPowerOn();

        void FieldReset();

        void FilePrint(string s);

        string GetVersion();

        byte[] Protocol(params object[] args);

        byte[] ReadEeprom(byte address);

        void Reset();

        byte[] WriteEeprom(byte address, byte value);
    }
}
