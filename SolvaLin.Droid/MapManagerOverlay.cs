namespace SolvaLin.Droid
{
    /// <summary>
    /// One line of MapManager.txt: a map layer folder and whether it is drawn at each of the five
    /// zoom levels.
    /// </summary>
    public class MapManagerOverlay
    {
        public string Heading { get; set; }
        public bool CheckOne { get; set; }
        public bool CheckTwo { get; set; }
        public bool CheckThree { get; set; }
        public bool CheckFour { get; set; }
        public bool CheckFive { get; set; }
    }
}
