/*
 * Plain serializable records of flat fields: SparkCabinPose pairs a path string with ten floats,
 * and SparkCabinLayout holds three groups of seven floats, each behind its own has flag, plus an
 * array of poses.
 */
using System;

[Serializable]
public class SparkCabinPose
{
    public string path;
    public float px;
    public float py;
    public float pz;
    public float rx;
    public float ry;
    public float rz;
    public float rw;
    public float sx;
    public float sy;
    public float sz;
}

[Serializable]
public class SparkCabinLayout
{
    /// <summary>
    /// An unset flag reads as false, so its group counts as absent even though its floats stay at
    /// zero.
    /// </summary>
    public bool hasCam;
    public float cx;
    public float cy;
    public float cz;
    public float crx;
    public float cry;
    public float crz;
    public float crw;
    public bool hasChaseCam;
    public float chx;
    public float chy;
    public float chz;
    public float chrx;
    public float chry;
    public float chrz;
    public float chrw;
    public bool hasShip;
    public float spx;
    public float spy;
    public float spz;
    public float sprx;
    public float spry;
    public float sprz;
    public float sprw;
    public SparkCabinPose[] items;
}
