using System;
using NodaTime;

namespace TachoShareLibrary
{
    /// <summary>
    /// The service found two tachograph generations in the requested range; the files have to be
    /// asked for before and from the change date.
    /// </summary>
    public class MixedGenerationException : Exception
    {
        public readonly LocalDate tachographGenerationChangeDate;

        public MixedGenerationException(LocalDate tachographGenerationChangeDate)
            : base("A different tachograph generation was detected on " + tachographGenerationChangeDate)
        {
            this.tachographGenerationChangeDate = tachographGenerationChangeDate;
        }
    }
}
