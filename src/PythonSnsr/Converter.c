// Converter: writes the samples of one Sensr channel as miniSEED records, with libmseed
#include <stdio.h>
#include <libmseed.h>

static void WriteRecord(char *record, int length, void *file)
{
    fwrite(record, 1, length, (FILE *)file);
}

// Appends Data to the miniSEED file MseedFileName
void CreateSnsrBlock(const char *DeviceName, const char *MseedFileName, const char *MseedFolder, const char *Name,
                     double Samplerate, int DataCount, const char *timeStamp, int Channel, double *Data)
{
    int month, day, year, hour, minute, second, usec, yday;
    struct blkt_1001_s b1001 = {0};
    FILE *file = fopen(MseedFileName, "ab");
    MSRecord *msr = msr_init(NULL);

    if (file == NULL || msr == NULL || sscanf(timeStamp, "%d/%d/%d %d:%d:%d.%d", &month, &day, &year, &hour, &minute, &second, &usec) != 7)
    {
        fprintf(stderr, "Converter: cannot write %s\n", MseedFileName);
    }
    else
    {
        // Each field cut to what its miniSEED 2 field holds
        snprintf(msr->station, 6, "%s", DeviceName);
        snprintf(msr->channel, 4, "%s", Name);
        snprintf(msr->location, 3, "%02d", Channel);
        ms_md2doy(year, month, day, &yday);
        msr->starttime = ms_time2hptime(year, yday, hour, minute, second, usec);
        // Blockette 1001 keeps the microseconds that the header's time can't hold
        msr_addblockette(msr, (char *)&b1001, sizeof(b1001), 1001, 0);
        msr->samprate = Samplerate;
        msr->encoding = DE_FLOAT64;
        msr->byteorder = 1;
        msr->datasamples = Data;
        msr->numsamples = DataCount;
        msr->sampletype = 'd';
        msr_pack(msr, WriteRecord, file, NULL, 1, 0);
        msr->datasamples = NULL;
    }
    if (file != NULL)
    {
        fclose(file);
    }
    msr_free(&msr);
}
