/*
 * Static table of known products, each listing its hardware revisions and the MCUs each revision
 * supports, built once by the static constructor before first use.
 */
namespace GFiwLib
{
    public class Products
    {
        public class VersionStruct
        {
            public string Revision;
            public MCUID[] MCUs;

            public override string ToString()
            {
                return Revision;
            }
        }

        public class Profile
        {
            public GPID Name;
            public VersionStruct[] Versions;

            public override string ToString()
            {
                return Name.ToString();
            }
        }

        static private VersionStruct[] SoulVersions;

        // Variable values all at initialisation for thread working
        public static Profile[] Profiles ;
       
        /// <summary>
        /// The runtime runs a static constructor once, before any static member is used, so
        /// Profiles is already filled when first read.
        /// </summary>
        static Products()
        {
            // Define available versions of each product
            VersionStruct[] v = new VersionStruct[]{
                new VersionStruct {Revision="REVH", MCUs=new[]{MCUID.L433, MCUID.L433A } },
                new VersionStruct {Revision="REVJ", MCUs=new[]{MCUID.L433, MCUID.L433A, MCUID.F072 } }
            };
            SoulVersions = v;

            Profiles = new Profile[] {
                new Profile{Name=GPID.SOUL, Versions=SoulVersions  }
            };
        }
    }
}
