namespace Dalsavan.RFID.HF 
{
    public partial interface IReader
    {
        bool IsOpen { get; }
        
        int BytesToRead { get; }

        /// <summary>
        /// DalsavanDriverReader reads this value in milliseconds.
        /// </summary>
        int ReadTimeout { get; set; }
        void Open();
        void Close();
        string[] GetPortNames();
    }
}
