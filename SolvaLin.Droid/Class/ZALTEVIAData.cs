using System;
using System.Collections.Generic;

namespace SolvaLin.Droid.Class
{
    // Class used for the Generic Data Exchange
    public class ZALTEVIAData
    {
        public string DisplayName;
        public string PON;
        public string SurveyGuidID;
        public string Username;
        public string SurveyID;
        public string StartedAt;
        public string SubmitedAt;
        public string Submited;
        public string Processed;
        public string LastUpdate;
        public string Longitude;
        public string Latitude;
        public string CommentsSideA;
        public string CommentsSideB;
        public string PONBatchID;
        public string Version;
        /// <summary>
        /// Increments are created empty with the survey, so callers can add to the list without a
        /// null check. Every field is held as a string, including numbers and flags.
        /// </summary>
        public List<SurveyIncrement> SurveryIncrement = new List<SurveyIncrement>();
    }

    // Each ZALTEVIAData class has a list of SurveyIncrement data
    public class SurveyIncrement
    {
        /// <summary>
        /// Links back to its parent survey through SurveyGuidID, which should match the owning
        /// ZALTEVIAData.SurveyGuidID.
        /// </summary>
        public string SurveyIncrementGuidID;
        public string SurveyIncrementID;
        public string SurveyGuidID;
        public string Side;
        public string Deleted;
        public string IncrementNumber;
        public string Length;
        public string Properties;
        public string Proximity;
        public string Cellars;
        public string OpenGround;
        public string IsValid;
        public string IsChanged;
        public string IsInDesignMode;
    }

}
