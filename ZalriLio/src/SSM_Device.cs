namespace ZalriLio
{
    /// <summary>
    /// One line of the SSM list: the password stays encrypted.
    /// </summary>
    public class SSM_Device
    {
        public string IP { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
