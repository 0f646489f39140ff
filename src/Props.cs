namespace BuildProps
{
    /**
     * The version of this build, logged at start and written to the support zip as VERSION.
    */
    public static class Props
    {
        public const int thisMajorRev = 1;
        public const int thisMinorRev = 0;
        public const int thisBugFixRev = 0;
        public const int thisSVNRev = 0;

        public static readonly string FullVersionStr = thisMajorRev + "." + thisMinorRev + "." + thisBugFixRev + "." + thisSVNRev;
    }
}
