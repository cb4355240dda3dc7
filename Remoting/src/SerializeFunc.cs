namespace Remoting
{
    /// <summary>
    /// Method used for serializing request/response classes
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public delegate byte[] SerializeFunc(object obj);
}
