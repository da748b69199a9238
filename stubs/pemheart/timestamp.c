/* Stand-in for pemheart.dll (see pemheart.c): time-stamp tokens. */
#include "pemheart.h"

int time_stamp_token(Ctx *ctx, const unsigned char *data, int len, unsigned char **token, int *token_len)
{
    (void)ctx; (void)data; (void)len; (void)token; (void)token_len;
    return EPEM_TIME_STAMP;
}
