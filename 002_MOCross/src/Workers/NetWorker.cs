namespace MO_Cross.Workers;

class NetWorker
{
    public string getLastDictLink(string url)
    {
        return null;
    }

    public string getLastDictDateFromSite(string url)
    {
        return null;
    }
}
