namespace gov.compass.broker.client.Messages
{
    /// <summary>
    /// NCIC codes of the states, the District of Columbia, the territories and the Canadian
    /// provinces that issue licences.
    /// </summary>
    public enum IdentificationJurisdictionNCICLSTACode
    {
        AL, AK, AZ, AR, CA, CO, CT, DE, DC, FL, GA, HI, ID, IL, IN, IA, KS, KY, LA, ME, MD, MA,
        MI, MN, MS, MO, MT, NE, NV, NH, NJ, NM, NY, NC, ND, OH, OK, OR, PA, RI, SC, SD, TN, TX,
        UT, VT, VA, WA, WV, WI, WY, GU, PR, VI,
        AB, BC, MB, NB, NF, NS, NT, ON, PE, PQ, SN, YT
    }
}
