CREATE TABLE IMAGEINFO (
    x int,
    y int,
    width int,
    height int
);

CREATE TABLE SCAN_MIAN (
    time nvarchar(50),
    goodcode nvarchar(100),
    img nvarchar(260),
    img_after nvarchar(260),
    ex nvarchar(50)
);
